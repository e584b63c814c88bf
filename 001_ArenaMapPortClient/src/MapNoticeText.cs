/*
 * Builds the in-game notice texts in English and German from per-language tables of template
 * lines, and decides whether each notice is shown as a toast or a modal. Compose picks a language
 * table and falls back to the English table for a missing body. It drops menu-only lines unless
 * the plan's lead is Menu, then fills {name} placeholders through Expand and Resolve from the
 * plan's lead, why, action, reminder group and named values. Modals get a footer with version and
 * reference code, and toasts get a fixed prefix. Every value read with plan.Get goes through
 * Sanitize first. The remaining helpers expose raw templates, sub-templates and placeholder names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ArenaMapPort.Client
{
    // The in-game notice texts in English and German, and how they are put together.
    internal static class MapNoticeText
    {
        /// <summary>
        /// Compose sets the message's last flag to true when the full modal text, footer included,
        /// is longer than this. Toasts always get false, however long they are.
        /// </summary>
        internal const int ModalLimit = 480;
        /// <summary>
        /// Cap for a {detail} value. Truncate keeps 77 characters and appends "...", so a
        /// 100-character detail comes out exactly 80 long.
        /// </summary>
        internal const int MaxDetailLength = 80;
        /// <summary>
        /// Cap for a {path} value. ShortenMiddle keeps both ends, so a 100-character path becomes
        /// its first 28 characters, "...", and its last 29.
        /// </summary>
        internal const int MaxPathLength = 60;
        /// <summary>
        /// Passed only with modal messages. Toasts, including fallback toasts, carry a null
        /// caption.
        /// </summary>
        internal const string Caption = "ArenaMapPort";
        /// <summary>
        /// Put before every toast text. The English toast bodies start in lower case because they
        /// read as a continuation of this prefix.
        /// </summary>
        internal const string ToastPrefix = "ArenaMapPort: ";

        /// <summary>
        /// The only codes LanguageFor returns and the codes TableFor compares against. Only the
        /// German code selects the German table, and anything else gets English.
        /// </summary>
        internal const string LanguageEnglish = "en";
        internal const string LanguageGerman = "de";

        /// <summary>
        /// Section, key and description of the setting that the menu-only body lines name, through
        /// the {f12} path, as the way to hide these notices.
        /// </summary>
        internal const string ShowMapNoticesSection = "General";
        internal const string ShowMapNoticesKey = "ShowMapNotices";
        internal const string ShowMapNoticesDescription =
            "Shows an in-game message at the main menu when the Arena maps are not available, with the reason and what to do. " +
            "Turning it off only hides these messages: the Arena check, the server and the log lines stay as they are, and the message that answers a failed raid start still appears. " +
            "Takes effect when the next message would be shown.";
        /// <summary>
        /// Inserted unchanged for the {support} placeholder, without sanitizing.
        /// </summary>
        internal const string SupportLink = "https://tracker.example/ArenaMapPort/issues";
        /// <summary>
        /// Inserted for {f12}. Templates append the setting name after it, as in "{f12} &gt;
        /// ArenaInstallPath".
        /// </summary>
        internal const string F12Path = "F12 > vallerel-ArenaMapPort > General";
        /// <summary>
        /// Inserted for {ovr}. The doubled backslashes are C# escapes, so the shown path has single
        /// backslashes.
        /// </summary>
        internal const string OverridePath = "SPT_Runtime\\user\\mods\\ArenaMapPort\\config\\arena-install.json";

        /// <summary>
        /// Every declared NoticeId value, in the order Enum.GetValues returns them, which is sorted
        /// by underlying value.
        /// </summary>
        internal static IReadOnlyList<NoticeId> AllIds { get; } = (NoticeId[])Enum.GetValues(typeof(NoticeId));

        /// <summary>
        /// Four ids are toasts: the pending check, the selection reminder and the two problems
        /// reported for a map, NavMeshMissing and MapFileDamaged. Every other id, including any not
        /// listed in the switch, is a modal.
        /// </summary>
        internal static NoticeKind KindOf(NoticeId id)
        {
            switch (id)
            {
                case NoticeId.CheckPending:
                case NoticeId.SelectionReminder:
                case NoticeId.NavMeshMissing:
                case NoticeId.MapFileDamaged:
                    return NoticeKind.Toast;
                default:
                    return NoticeKind.Modal;
            }
        }

        // The reference code of a notice, shown in the footer of a modal.
        internal static string RefOf(NoticeId id)
        {
            // Ids without a case fall back to their enum name in upper case, so every id still
            // gets some reference code for the footer.
            switch (id)
            {
                case NoticeId.ClientNoArena: return "NO_ARENA";
                case NoticeId.ClientRegistryUnreadable: return "REGISTRY";
                case NoticeId.ClientOverrideBad: return "OVERRIDE_BAD";
                case NoticeId.ClientFolderBad: return "FOLDER_BAD";
                case NoticeId.ClientIncomplete: return "ARENA_INCOMPLETE";
                case NoticeId.ClientCheckFailed: return "CHECK_FAILED";
                case NoticeId.ClientCheckSlow: return "CHECK_SLOW";
                case NoticeId.ClientHookMissing: return "HOOK_MISSING";
                case NoticeId.ServerNoArena: return "SERVER_NO_ARENA";
                case NoticeId.ServerUnknown: return "SERVER_UNKNOWN";
                case NoticeId.ServerNoAnswer: return "SERVER_NO_ANSWER";
                case NoticeId.ServerAllFailed: return "SERVER_ALL_FAILED";
                case NoticeId.ServerSomeMissing: return "SERVER_PARTIAL";
                case NoticeId.ServerSomeFailed: return "SERVER_PARTIAL_FAILED";
                case NoticeId.InstallIncomplete: return "FILES_MISSING";
                case NoticeId.CheckPending: return "PENDING";
                case NoticeId.SelectionReminder: return "SELECTION";
                case NoticeId.NavMeshMissing: return "NAVMESH";
                case NoticeId.MapFileDamaged: return "FILE_DAMAGED";
                case NoticeId.KeyUpdated: return "KEY_UPDATED";
                case NoticeId.KeyArenaOlder: return "KEY_ARENA_OLDER";
                case NoticeId.KeyDiffers: return "KEY_DIFFERS";
                case NoticeId.KeyUnreadable: return "KEY_UNREADABLE";
                case NoticeId.KeyFileBad: return "KEY_FILE_BAD";
                case NoticeId.KeyInternal: return "KEY_INTERNAL";
                case NoticeId.BundleBad: return "BUNDLE_BAD";
                case NoticeId.LoadNoCause: return "NO_CAUSE";
                default: return id.ToString().ToUpperInvariant();
            }
        }

        // "en" unless the locale code is a German one; unknown gets English, never blankness.
        internal static string LanguageFor(string eftLocaleCode)
        {
            // Null, empty or whitespace-only codes give English.
            if (string.IsNullOrWhiteSpace(eftLocaleCode))
                return LanguageEnglish;

            // Trimmed and lower-cased first, so " DE " and "De" match exactly like "de".
            string code = eftLocaleCode.Trim().ToLowerInvariant();
            // Whole codes counted as German. "ge" is accepted alongside the two- and three-letter
            // codes and the spelled-out names.
            if (code == "ge" || code == LanguageGerman || code == "deu" || code == "ger" || code == "german" || code == "deutsch")
                return LanguageGerman;

            // de-DE, de_de, ge-...
            if (code.Length > 2 && (code[2] == '-' || code[2] == '_')
                && (code.StartsWith(LanguageGerman, StringComparison.Ordinal) || code.StartsWith("ge", StringComparison.Ordinal)))
                return LanguageGerman;

            // Everything else is English, for example "fr", "en-US", or "ger-x", whose third
            // character is 'r' and not a separator.
            return LanguageEnglish;
        }

        /// <summary>
        /// Ordinal comparison against the exact lower-case code, so callers pass a value from
        /// LanguageFor. Passing "DE" or "de-DE" here would select English.
        /// </summary>
        private static Table TableFor(string language)
            => string.Equals(language, LanguageGerman, StringComparison.Ordinal) ? German : English;

        /// <summary>
        /// Throws ArgumentNullException for a null plan. If neither the chosen table nor English
        /// has a body for the id, the English indexer throws KeyNotFoundException. The reference
        /// code is computed for both kinds and carried in the message.
        /// </summary>
        internal static MapNoticeMessage Compose(MapNoticePlan plan, string language)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            Table table = TableFor(language);
            NoticeKind kind = KindOf(plan.Id);
            string reference = RefOf(plan.Id);

            Line[] lines;
            // The fallback to English works per id, so a language table lacking one body still
            // produces a message, just in English.
            if (!table.Bodies.TryGetValue(plan.Id, out lines))
                lines = English.Bodies[plan.Id];

            StringBuilder body = new StringBuilder();
            foreach (Line line in lines)
            {
                // Menu-only lines, the "hide this message" hints, appear only for the Menu lead. A
                // skipped line leaves no empty line behind, because the separator is added only
                // before a kept line.
                if (line.MenuOnly && plan.Lead != NoticeLead.Menu)
                    continue;
                // Lines are joined with single '\n' characters and no trailing newline.
                if (body.Length > 0)
                    body.Append('\n');
                // Each body line is expanded at depth 0. Sub-templates it pulls in are expanded at
                // higher depths.
                body.Append(Expand(line.Text, plan, table, 0));
            }

            string text = body.ToString();
            // Toasts get the prefix but no caption and no footer, and their length flag is always
            // false.
            if (kind == NoticeKind.Toast)
                return new MapNoticeMessage(plan.Id, kind, reference, null, ToastPrefix + text, false);

            // The footer follows on its own line, e.g. "...then restart the game.\nArenaMapPort ?
            // - ref NO_ARENA". The ModalLimit check counts the footer too.
            text = text + "\n" + Footer(plan, reference);
            return new MapNoticeMessage(plan.Id, kind, reference, Caption, text, text.Length > ModalLimit);
        }

        // The reminder toast for one reminder group.
        internal static MapNoticeMessage ComposeReminder(ReminderGroup group, string language)
        {
            // Builds a plan for the reminder toast and maps a None group to ClientUnusable, so the
            // toast always has a short reason and a fix. The plan holds no other values, and the
            // reminder body's only placeholders, {short} and {fix}, come from the reminder table.
            MapNoticePlan plan = new MapNoticePlan(NoticeId.SelectionReminder)
            {
                Reminder = group == ReminderGroup.None ? ReminderGroup.ClientUnusable : group
            };
            return Compose(plan, language);
        }

        // A one-line toast for a notice: the first line of its full text, shortened if long.
        internal static MapNoticeMessage ComposeFallbackToast(MapNoticePlan plan, string language)
        {
            // Turns any notice into a toast. Null plans throw ArgumentNullException here, before
            // any branch is taken.
            if (plan == null) throw new ArgumentNullException("plan");
            // Notices that are already toasts are composed as usual and returned unchanged.
            if (plan.Kind == NoticeKind.Toast)
                return Compose(plan, language);
            // A plan that names a reminder group becomes that group's reminder toast, not a
            // cut-down modal.
            if (plan.Reminder != ReminderGroup.None)
                return ComposeReminder(plan.Reminder, language);

            // Otherwise the full modal is composed and only its first line kept. The footer is
            // always dropped, because Compose puts a newline before it.
            MapNoticeMessage full = Compose(plan, language);
            string text = full.Text;
            int newline = text.IndexOf('\n');
            if (newline >= 0)
                text = text.Substring(0, newline);
            // A first line over 200 characters keeps 197 and gets "...", so it is at most 200
            // characters before the prefix is added.
            if (text.Length > 200)
                text = text.Substring(0, 197) + "...";
            // Keeps the id and reference code of the full message but changes the kind to Toast,
            // with no caption and a false flag.
            return new MapNoticeMessage(plan.Id, NoticeKind.Toast, full.Ref, null, ToastPrefix + text, false);
        }

        /// <summary>
        /// Gives "ArenaMapPort", the version, " - ref " and the reference code, plus ", server "
        /// and the server version when that is not blank. Sanitize keeps both versions on one line.
        /// </summary>
        internal static string Footer(MapNoticePlan plan, string reference)
        {
            // A missing "ver" value prints as "?". A blank one stays empty after Sanitize, because
            // only null triggers the "?".
            string version = Sanitize(plan.Get("ver")) ?? "?";
            string line = "ArenaMapPort " + version + " - ref " + reference;
            if (!string.IsNullOrWhiteSpace(plan.ServerVersion))
                line += ", server " + Sanitize(plan.ServerVersion);
            return line;
        }

        /// <summary>
        /// Replaces every {name} in the template through Resolve. Lead, why and action texts are
        /// expanded again at depth + 1. Once depth passes 3 the template comes back with its
        /// placeholders as written, which ends the recursion if a sub-template leads back to
        /// itself.
        /// </summary>
        private static string Expand(string template, MapNoticePlan plan, Table table, int depth)
        {
            if (depth > 3)
                return template;
            // One pass over the template. Text returned by Resolve is not rescanned here; only the
            // sub-templates Resolve expands itself get their placeholders filled.
            return PlaceholderPattern.Replace(template, match => Resolve(match.Groups[1].Value, plan, table, depth));
        }

        /// <summary>
        /// Names are matched case-sensitively. "{Map}" has no case of its own, so it takes the
        /// default branch and reads the plan value named "Map".
        /// </summary>
        private static string Resolve(string name, MapNoticePlan plan, Table table, int depth)
        {
            switch (name)
            {
                // The lead comes from the chosen table, then English, then "?". The Attempt lead
                // "{Map} could not be loaded" is expanded again, so {Map} is filled from the plan.
                case "lead": return Expand(Lookup(table.Leads, English.Leads, plan.Lead), plan, table, depth + 1);
                case "why":
                    // A why or action of None prints "?" without any table lookup.
                    return plan.Why == NoticeWhy.None ? "?" : Expand(Lookup(table.Whys, English.Whys, plan.Why), plan, table, depth + 1);
                case "action":
                    return plan.Action == NoticeAction.None ? "?" : Expand(Lookup(table.Actions, English.Actions, plan.Action), plan, table, depth + 1);
                // Index 0 of a reminder pair is the short reason and index 1 the fix. Neither is
                // expanded, so they cannot use placeholders.
                case "short": return ReminderPart(plan, table, 0);
                case "fix": return ReminderPart(plan, table, 1);
                // Fixed texts are inserted as they are, without sanitizing or shortening.
                case "f12": return F12Path;
                case "ovr": return OverridePath;
                case "support": return SupportLink;
                // Sanitize runs before the shortening, so the length cap applies to the cleaned
                // value. Null passes through both and becomes "?".
                case "detail": return Truncate(Sanitize(plan.Get(name)), MaxDetailLength) ?? "?";
                case "path": return ShortenMiddle(Sanitize(plan.Get(name)), MaxPathLength) ?? "?";
                // Any other name reads the plan value of that exact name, such as Map, maps, n,
                // file, inst, built, json or ver. A missing value prints as "?".
                default: return Sanitize(plan.Get(name)) ?? "?";
            }
        }

        /// <summary>
        /// Uses the same None-to-ClientUnusable mapping as ComposeReminder, so a SelectionReminder
        /// plan without a group still reads sensibly.
        /// </summary>
        private static string ReminderPart(MapNoticePlan plan, Table table, int index)
        {
            ReminderGroup group = plan.Reminder == ReminderGroup.None ? ReminderGroup.ClientUnusable : plan.Reminder;
            string[] strings;
            // Falls back to English through the indexer, so a group missing from both tables
            // throws KeyNotFoundException.
            if (!table.Reminders.TryGetValue(group, out strings))
                strings = English.Reminders[group];
            return strings[index];
        }

        /// <summary>
        /// Looks a key up in the language table, then English, and returns the literal "?" if both
        /// miss, never throwing.
        /// </summary>
        private static string Lookup<TKey>(Dictionary<TKey, string> primary, Dictionary<TKey, string> fallback, TKey key)
        {
            string value;
            if (!primary.TryGetValue(key, out value) && !fallback.TryGetValue(key, out value))
                return "?";
            return value;
        }

        // Every text the game gives us (paths, versions, file names) is confined: no rich-text
        // tags, no line breaks or tabs; the caller's empty/truncation rules are the caller's.
        internal static string Sanitize(string value)
        {
            // Null passes through, so callers can substitute "?" with the null-coalescing
            // operator.
            if (value == null)
                return null;
            StringBuilder clean = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Angle brackets become parentheses, so "<b>x</b>" comes out as "(b)x(/b)".
                if (c == '<')
                    clean.Append('(');
                else if (c == '>')
                    clean.Append(')');
                else if (c == '\r' || c == '\n' || c == '\t')
                    clean.Append(' ');
                else
                    clean.Append(c);
            }

            // Trim runs after the replacement, so line breaks at either end turn into spaces and
            // are then removed. A value of only whitespace becomes an empty string, not null.
            return clean.ToString().Trim();
        }

        /// <summary>
        /// Keeps the start of the value. Null and values of max length or less come back unchanged.
        /// Math.Max stops a negative substring length: for max under 3 the result is just "...".
        /// </summary>
        internal static string Truncate(string value, int max)
        {
            if (value == null || value.Length <= max)
                return value;
            return value.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Keeps both ends of the value. When the kept count is odd, the tail gets the extra
        /// character. With max 60 and a 100-character value it keeps 57: head 28 and tail 29.
        /// </summary>
        internal static string ShortenMiddle(string value, int max)
        {
            if (value == null || value.Length <= max)
                return value;
            int keep = Math.Max(0, max - 3);
            int head = keep / 2;
            int tail = keep - head;
            return value.Substring(0, head) + "..." + value.Substring(value.Length - tail);
        }

        // The copyable server override example, with an example path when none is given.
        internal static string BuildJsonExample(string clientInstallPath)
        {
            // A blank argument falls back to a fixed example path. Otherwise the trimmed path is
            // used.
            string path = string.IsNullOrWhiteSpace(clientInstallPath)
                ? "D:\\Battlestate Games\\Escape from Tarkov Arena"
                : clientInstallPath.Trim();
            // Backslashes are escaped before quotes. In the other order, the backslash added in
            // front of a quote would be doubled again. Example: C:\Games\Arena becomes
            // C:\\Games\\Arena.
            path = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Gives a one-line JSON object such as {"installPath": "C:\\Games\\Arena"}. Because it
            // has no line breaks, Sanitize leaves it intact when it is passed as the {json} value.
            return "{\"installPath\": \"" + path + "\"}";
        }

        // The un-substituted template lines of an id.
        internal static IReadOnlyList<string> TemplateLines(NoticeId id, string language)
        {
            // Raw lines of the given language only, with no English fallback, so an id missing
            // from that table gives an empty list. Menu-only lines are included, and
            // IsMenuOnlyLine tells them apart by the same index.
            Line[] lines;
            if (!TableFor(language).Bodies.TryGetValue(id, out lines))
                return new string[0];
            List<string> result = new List<string>();
            foreach (Line line in lines)
                result.Add(line.Text);
            return result;
        }

        // Whether a body line belongs to the menu lead only (omitted from in-raid messages).
        internal static bool IsMenuOnlyLine(NoticeId id, string language, int index)
        {
            Line[] lines;
            // Returns false for an unknown id or an out-of-range index instead of throwing, and
            // checks the bounds before indexing.
            return TableFor(language).Bodies.TryGetValue(id, out lines) && index >= 0 && index < lines.Length && lines[index].MenuOnly;
        }

        // Every sub-template key ("why:FolderMissing", "short:ServerNoOffer", ...) in one language.
        internal static IReadOnlyDictionary<string, string> SubTemplates(string language)
        {
            // Keys take the form "kind:EnumName" with kind being lead, why, action, short or fix.
            // The prefixes keep equal enum names from different kinds apart. No English fallback
            // is applied.
            Table table = TableFor(language);
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<NoticeLead, string> pair in table.Leads)
                result["lead:" + pair.Key] = pair.Value;
            foreach (KeyValuePair<NoticeWhy, string> pair in table.Whys)
                result["why:" + pair.Key] = pair.Value;
            foreach (KeyValuePair<NoticeAction, string> pair in table.Actions)
                result["action:" + pair.Key] = pair.Value;
            // Each reminder group adds two entries: index 0 under "short:" and index 1 under
            // "fix:".
            foreach (KeyValuePair<ReminderGroup, string[]> pair in table.Reminders)
            {
                result["short:" + pair.Key] = pair.Value[0];
                result["fix:" + pair.Key] = pair.Value[1];
            }
            return result;
        }

        // The placeholder names used in a text, sorted.
        internal static ISet<string> PlaceholdersIn(string text)
        {
            // Sorted ordinally, so upper-case names come first: "{Map} ({detail})" gives Map, then
            // detail. Null text gives an empty set, and repeated names appear once.
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            if (text != null)
            {
                foreach (Match match in PlaceholderPattern.Matches(text))
                    names.Add(match.Groups[1].Value);
            }
            return names;
        }

        /// <summary>
        /// L makes a line shown for every lead. MenuOnly makes a line shown only when the plan's
        /// lead is Menu.
        /// </summary>
        private static Line L(string text) => new Line(text, false);
        private static Line MenuOnly(string text) => new Line(text, true);

        /// <summary>
        /// A placeholder is a name in braces that starts with an ASCII letter and continues with
        /// letters or digits; group 1 holds the name. Braces around anything else, such as "{1}" or
        /// "{ a }", stay as literal text.
        /// </summary>
        internal static readonly Regex PlaceholderPattern = new Regex(@"\{([A-Za-z][A-Za-z0-9]*)\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Compose and ReminderPart index this table directly when the chosen table lacks a key, so
        /// a key missing here throws there. Lookup instead falls back to "?".
        /// </summary>
        private static Table BuildEnglish()
        {
            Table t = new Table();
            t.Leads[NoticeLead.Menu] = "The Arena maps are not available";
            // The Attempt lead holds its own {Map}, which is filled by the second expansion inside
            // Resolve.
            t.Leads[NoticeLead.Attempt] = "{Map} could not be loaded";

            // Each client-side body here starts with {lead}, so the same text serves both the Menu
            // and the Attempt lead.
            t.Bodies[NoticeId.ClientNoArena] = new[]
            {
                L("{lead}: ArenaMapPort did not find Escape from Tarkov: Arena on this PC."),
                L("Install Arena with the Battlestate Games launcher (the maps are built from its files), then restart the game and the SPT server."),
                L("Arena installed but not found? Set its folder in {f12} > ArenaInstallPath and in the server file arena-install.json (see the README)."),
                MenuOnly("To hide this message: {f12} > ShowMapNotices."),
            };
            t.Bodies[NoticeId.ClientRegistryUnreadable] = new[]
            {
                L("{lead}: ArenaMapPort could not read the Windows registry to look for Escape from Tarkov: Arena."),
                L("Restart the game once. If this repeats, set the Arena folder (the one with EscapeFromTarkovArena.exe) in {f12} > ArenaInstallPath and send the lines marked [Arena] from BepInEx\\LogOutput.log to {support}."),
            };
            t.Bodies[NoticeId.ClientOverrideBad] = new[]
            {
                L("{lead}: the folder set in {f12} > ArenaInstallPath cannot be used ({why})."),
                L("Set it to the Arena folder that contains EscapeFromTarkovArena.exe (not the launcher folder), or clear it to look Arena up automatically. Restart the game afterwards."),
                MenuOnly("To hide this message: {f12} > ShowMapNotices."),
            };
            t.Bodies[NoticeId.ClientFolderBad] = new[]
            {
                L("{lead}: the launcher lists Arena at {path}, but {why}."),
                L("Reinstall or update Arena in the Battlestate Games launcher (or fix the folder if you moved it), then restart the game and the SPT server."),
            };
            t.Bodies[NoticeId.ClientIncomplete] = new[]
            {
                L("{lead}: your Arena installation at {path} looks incomplete or is still updating (files missing or changed: {n})."),
                L("Let the launcher finish updating, or check the installation there, then restart the game and the SPT server. Arena has to be complete and up to date."),
            };
            t.Bodies[NoticeId.ClientCheckFailed] = new[]
            {
                L("{lead}: ArenaMapPort could not check your Arena installation because of an internal error ({detail})."),
                L("Restart the game. If this repeats, send the lines marked [Arena] from BepInEx\\LogOutput.log to {support}."),
            };
            t.Bodies[NoticeId.ClientCheckSlow] = new[]
            {
                L("{lead}: ArenaMapPort's check of your Arena installation did not finish in time (slow disk or unreachable folder)."),
                L("Start the raid again. If this repeats, check that the Arena folder, or the folder set in {f12} > ArenaInstallPath, is on a local, connected drive."),
            };
            t.Bodies[NoticeId.ClientHookMissing] = new[]
            {
                L("{lead}: this ArenaMapPort build does not fit your game version (part {detail} could not be attached)."),
                L("Install the ArenaMapPort release that matches your SPT version and restart the game. If that does not help, report it at {support}."),
            };

            // The server-side bodies do not use {lead}. ServerNoArena's second line is the whole
            // {action} text, which may span lines and bring in {ovr} and {json}.
            t.Bodies[NoticeId.ServerNoArena] = new[]
            {
                L("The Arena maps are not offered: the SPT server could not verify Escape from Tarkov: Arena ({why}), although this game found it."),
                L("{action}"),
            };
            t.Bodies[NoticeId.ServerUnknown] = new[]
            {
                L("The SPT server does not offer the Arena maps and did not say why: its ArenaMapPort mod is missing, older than this game's ({ver}), or could not find Arena."),
                L("Close the server, reinstall both parts of ArenaMapPort from the same release ZIP, then restart the server and this game. The server console shows the reason in lines starting with [ArenaMapPort]. Server on another PC? Ask whoever runs it."),
            };
            t.Bodies[NoticeId.ServerNoAnswer] = new[]
            {
                L("The Arena maps are not offered, and the SPT server did not answer ArenaMapPort's question why (timeout or error)."),
                L("Restart the SPT server, then this game. If this repeats, the server console shows the reason in lines starting with [ArenaMapPort]."),
            };
            t.Bodies[NoticeId.ServerAllFailed] = new[]
            {
                L("The SPT server could not register any Arena map ({why})."),
                L("Close the server, reinstall the ArenaMapPort server files (SPT_Runtime\\user\\mods\\ArenaMapPort) from the release ZIP and restart it. The console shows the reason in lines starting with [ArenaMapPort]."),
            };
            // Uses {maps} for the affected maps and {ver} for this side's version, both read from
            // the plan.
            t.Bodies[NoticeId.ServerSomeMissing] = new[]
            {
                L("The SPT server does not offer {maps}, which this game knows. The server's ArenaMapPort is probably older than this game's ({ver})."),
                L("Close the SPT server (a running server keeps its DLL locked), copy the SPT_Runtime folder of the same release ZIP over the installation (overwrite its files), then restart it. Console lines starting with [ArenaMapPort] show details."),
            };
            t.Bodies[NoticeId.ServerSomeFailed] = new[]
            {
                L("The SPT server could not register {maps} ({why})."),
                L("Close the server, reinstall the ArenaMapPort server files (SPT_Runtime\\user\\mods\\ArenaMapPort) from the release ZIP, and restart it. Console lines starting with [ArenaMapPort] show the reason."),
            };

            // Reads a count {n} and one example {file} from the plan.
            t.Bodies[NoticeId.InstallIncomplete] = new[]
            {
                L("ArenaMapPort's files for {maps} are incomplete (missing: {n}, for example {file})."),
                L("Extract the complete release ZIP again (client folder BepInEx\\plugins\\vallerel-ArenaMapPort, with its bundles and keys), then restart the game."),
            };

            // The why texts are phrased to fit inside body sentences, after "(" in
            // ClientOverrideBad or after ", but " in ClientFolderBad.
            t.Whys[NoticeWhy.FolderMissing] = "the folder does not exist";
            t.Whys[NoticeWhy.ExeMissing] = "EscapeFromTarkovArena.exe is not in it";
            t.Whys[NoticeWhy.ManifestBad] = "its launcher file list is missing or does not look like Arena's";
            t.Whys[NoticeWhy.ServerNotRegistered] = "no launcher entry for Arena on the server PC";
            t.Whys[NoticeWhy.ServerRegistryUnreadable] = "the server cannot read the Windows registry";
            t.Whys[NoticeWhy.ServerOverrideIgnored] = "its arena-install.json was ignored: it is not valid JSON or has no \"installPath\" text value";
            t.Whys[NoticeWhy.ServerOverrideFolderMissing] = "the folder set in arena-install.json does not exist";
            t.Whys[NoticeWhy.ServerOverrideNotArena] = "EscapeFromTarkovArena.exe is not in that folder";
            t.Whys[NoticeWhy.ServerOverrideManifest] = "the launcher file list in that folder is missing or invalid";
            t.Whys[NoticeWhy.ServerFolderBad] = "the Arena folder the launcher lists on the server PC cannot be used";
            t.Whys[NoticeWhy.ServerFilesMismatch] = "its Arena files are incomplete or changed";
            t.Whys[NoticeWhy.ServerCheckFailed] = "its check failed unexpectedly";
            t.Whys[NoticeWhy.MapDataBad] = "its map data is missing or damaged";
            t.Whys[NoticeWhy.RegistrationFailed] = "registration failed";
            t.Whys[NoticeWhy.NavUnverified] = "Arena was not verified";
            t.Whys[NoticeWhy.NavFileMissing] = "the file is missing";
            t.Whys[NoticeWhy.NavDamaged] = "the file is damaged";
            t.Whys[NoticeWhy.NavNoKey] = "its unlock file could not be used";

            // The action texts hold their own '\n' so the {json} example sits on its own line.
            // These breaks survive because Sanitize applies only to plan values, not to templates.
            t.Actions[NoticeAction.CreateOverride] = "If the server runs on this PC, create {ovr} (create the folder config if needed; the name must end in .json, not .json.txt) with this content:\n{json}\nThen restart the server. If it runs on another PC, ask whoever runs it.";
            t.Actions[NoticeAction.FixIgnored] = "The file {ovr} exists but could not be used, so it was ignored. Make it exactly like this, with every backslash in the path doubled (\\\\) or written as /:\n{json}\nThen restart the server.";
            t.Actions[NoticeAction.FixOverridePath] = "Fix the path in {ovr}, or delete that file to use the launcher's entry, then restart the server.";
            t.Actions[NoticeAction.FixServerFolder] = "Reinstall or update Arena with the Battlestate Games launcher on the server PC, then restart the server.";
            t.Actions[NoticeAction.FilesMismatch] = "Let the Battlestate Games launcher finish updating Arena on the server PC, or check the installation there, then restart the server.";
            t.Actions[NoticeAction.CheckFailed] = "Restart the SPT server. If this repeats, send its console lines starting with [ArenaMapPort] to {support}.";

            // The English toast bodies are single lines that start in lower case after the toast
            // prefix.
            t.Bodies[NoticeId.CheckPending] = new[]
            {
                L("still checking your Arena installation (slow disk or unreachable path). The Arena maps load once it passes."),
            };
            t.Bodies[NoticeId.SelectionReminder] = new[]
            {
                L("the Arena maps are not available ({short}). {fix}"),
            };
            // The strings in each reminder pair are inserted without expansion, so they spell out
            // "F12 > ArenaInstallPath" instead of using {f12}.
            t.Reminders[ReminderGroup.ArenaNotFound] = new[] { "Arena was not found on this PC", "Install Arena with the launcher, or set F12 > ArenaInstallPath, then restart." };
            t.Reminders[ReminderGroup.ClientUnusable] = new[] { "the Arena installation cannot be used", "Repair Arena or fix F12 > ArenaInstallPath, then restart." };
            t.Reminders[ReminderGroup.ServerNoOffer] = new[] { "the SPT server does not offer them", "Reinstall the server's ArenaMapPort and restart the server." };
            t.Reminders[ReminderGroup.ServerNoVerify] = new[] { "the server could not verify Arena", "Set or fix the server's arena-install.json (see the README), then restart it." };
            t.Reminders[ReminderGroup.ClientCheck] = new[] { "the check of your Arena installation did not finish", "Restart the game; the [Arena] lines of BepInEx\\LogOutput.log say more." };
            t.Reminders[ReminderGroup.ClientBuild] = new[] { "this ArenaMapPort build does not fit your game version", "Install the ArenaMapPort release for your SPT version, then restart." };
            t.Reminders[ReminderGroup.ServerNoAnswer] = new[] { "the SPT server did not answer", "Restart the SPT server, then this game." };
            t.Reminders[ReminderGroup.ServerArena] = new[] { "the server's Arena installation cannot be used", "Repair or update Arena on the server PC, then restart the server." };
            t.Reminders[ReminderGroup.ServerCheck] = new[] { "the server's Arena check failed", "Restart the SPT server. If this repeats, see its console." };

            // These are toasts about a map, which is named by the plan value "Map"; {why} comes
            // from the Nav entries of the why table.
            t.Bodies[NoticeId.NavMeshMissing] = new[]
            {
                L("{Map}: the navigation data could not be loaded ({why}); bots will not move. Reinstall the complete client folder. Details: BepInEx\\LogOutput.log, lines [NavMesh]."),
            };
            t.Bodies[NoticeId.MapFileDamaged] = new[]
            {
                L("a map file for {Map} reported damage during the raid ({file}). Reinstall the complete client folder. Details: BepInEx\\LogOutput.log, lines [Bundles]."),
            };
            // The key bodies compare the installed version {inst} with the build version {built},
            // both of which are plan values.
            t.Bodies[NoticeId.KeyUpdated] = new[]
            {
                L("{Map} cannot be opened: Arena {inst} is installed, but this ArenaMapPort was built for Arena {built}, and files it needs have changed."),
                L("Install the newest ArenaMapPort release, which includes the matching unlock files, then restart the game."),
            };

            t.Bodies[NoticeId.KeyArenaOlder] = new[]
            {
                L("{Map} cannot be opened: this ArenaMapPort was built for Arena {built}, but Arena {inst} is installed."),
                L("Update Arena in the Battlestate Games launcher, then restart the game."),
            };
            t.Bodies[NoticeId.KeyDiffers] = new[]
            {
                L("{Map} cannot be opened: the Arena files it is built from do not match ArenaMapPort's unlock file (Arena {inst})."),
                L("Repair Arena in the Battlestate Games launcher (damaged or modified files), then restart the game. If it stays this way, your Arena version needs an ArenaMapPort update."),
            };
            t.Bodies[NoticeId.KeyUnreadable] = new[]
            {
                L("{Map} cannot be opened: ArenaMapPort cannot read an Arena file it needs (it is locked or access is denied)."),
                L("Close the launcher and any scan of the Arena folder, check the folder's permissions, then restart the game."),
            };
            t.Bodies[NoticeId.KeyFileBad] = new[]
            {
                L("{Map} cannot be opened: ArenaMapPort's unlock file for it ({file}) is missing or damaged."),
                L("Reinstall ArenaMapPort and copy the complete client folder (BepInEx\\plugins\\vallerel-ArenaMapPort, including its keys folder), then restart the game."),
            };
            t.Bodies[NoticeId.KeyInternal] = new[]
            {
                L("{Map} cannot be opened because of an internal error while reading your Arena files ({detail})."),
                L("Restart the game. If this repeats, send the lines marked [BundleKeys] from BepInEx\\LogOutput.log to {support}."),
            };
            t.Bodies[NoticeId.BundleBad] = new[]
            {
                L("{Map} could not be loaded: one of ArenaMapPort's map files is missing or damaged ({file})."),
                L("Reinstall ArenaMapPort and copy the complete client folder (bundles and keys included), then restart the game. Details: BepInEx\\LogOutput.log, lines with [Bundles]."),
            };
            // The last-resort body, used when a map did not start and no cause was recorded.
            t.Bodies[NoticeId.LoadNoCause] = new[]
            {
                L("{Map} did not start, and ArenaMapPort recorded no cause for it."),
                L("Check BepInEx\\LogOutput.log (lines marked [Arena], [Bundles], [BundleKeys], [NavMesh]) and the game's Logs folder (the errors.log of the newest session), and send them to {support}."),
            };
            // The finished table is kept in the English field and never changed afterwards by the
            // code shown.
            return t;
        }

        /// <summary>
        /// Fills the same bodies, leads, whys, actions and reminder groups as BuildEnglish, so
        /// Compose's per-id fallback to English does not come into play for the ids defined here.
        /// </summary>
        private static Table BuildGerman()
        {
            Table t = new Table();
            t.Leads[NoticeLead.Menu] = "Die Arena-Karten sind nicht verfügbar";
            t.Leads[NoticeLead.Attempt] = "{Map} konnte nicht geladen werden";

            // The menu-only lines mirror the English ones at the same indexes, so the menu-only
            // filtering and IsMenuOnlyLine agree across languages.
            t.Bodies[NoticeId.ClientNoArena] = new[]
            {
                L("{lead}: ArenaMapPort hat Escape from Tarkov: Arena auf diesem PC nicht gefunden."),
                L("Installiere Arena mit dem Battlestate-Games-Launcher (die Karten werden aus dessen Dateien gebaut) und starte dann das Spiel und den SPT-Server neu."),
                L("Arena ist installiert, wird aber nicht gefunden? Trage den Ordner in {f12} > ArenaInstallPath und in der Server-Datei arena-install.json ein (siehe README)."),
                MenuOnly("Um diese Meldung auszublenden: {f12} > ShowMapNotices."),
            };
            t.Bodies[NoticeId.ClientRegistryUnreadable] = new[]
            {
                L("{lead}: ArenaMapPort konnte die Windows-Registry nicht lesen, um Escape from Tarkov: Arena zu finden."),
                L("Starte das Spiel einmal neu. Wenn das wieder passiert, trage den Arena-Ordner (den mit EscapeFromTarkovArena.exe) in {f12} > ArenaInstallPath ein und schicke die mit [Arena] markierten Zeilen aus BepInEx\\LogOutput.log an {support}."),
            };
            t.Bodies[NoticeId.ClientOverrideBad] = new[]
            {
                L("{lead}: Der in {f12} > ArenaInstallPath eingetragene Ordner kann nicht verwendet werden ({why})."),
                L("Trage den Arena-Ordner ein, der EscapeFromTarkovArena.exe enthält (nicht den Launcher-Ordner), oder leere das Feld, damit Arena automatisch gesucht wird. Starte danach das Spiel neu."),
                MenuOnly("Um diese Meldung auszublenden: {f12} > ShowMapNotices."),
            };
            t.Bodies[NoticeId.ClientFolderBad] = new[]
            {
                L("{lead}: Der Launcher meldet Arena unter {path}, aber {why}."),
                L("Installiere oder aktualisiere Arena im Battlestate-Games-Launcher neu (oder korrigiere den Ordner, falls du ihn verschoben hast) und starte dann das Spiel und den SPT-Server neu."),
            };
            t.Bodies[NoticeId.ClientIncomplete] = new[]
            {
                L("{lead}: Deine Arena-Installation unter {path} wirkt unvollständig oder wird noch aktualisiert (fehlende oder geänderte Dateien: {n})."),
                L("Lass den Launcher das Update beenden oder prüfe dort die Installation und starte dann das Spiel und den SPT-Server neu. Arena muss vollständig und aktuell sein."),
            };
            t.Bodies[NoticeId.ClientCheckFailed] = new[]
            {
                L("{lead}: ArenaMapPort konnte deine Arena-Installation wegen eines internen Fehlers nicht prüfen ({detail})."),
                L("Starte das Spiel neu. Wenn das wieder passiert, schicke die mit [Arena] markierten Zeilen aus BepInEx\\LogOutput.log an {support}."),
            };
            t.Bodies[NoticeId.ClientCheckSlow] = new[]
            {
                L("{lead}: Die Prüfung deiner Arena-Installation durch ArenaMapPort wurde nicht rechtzeitig fertig (langsame Platte oder nicht erreichbarer Ordner)."),
                L("Starte den Raid erneut. Wenn das wieder passiert, prüfe, ob der Arena-Ordner oder der in {f12} > ArenaInstallPath eingetragene Ordner auf einem lokalen, verbundenen Laufwerk liegt."),
            };
            t.Bodies[NoticeId.ClientHookMissing] = new[]
            {
                L("{lead}: Dieser ArenaMapPort-Build passt nicht zu deiner Spielversion (Teil {detail} konnte nicht angebunden werden)."),
                L("Installiere die ArenaMapPort-Version, die zu deiner SPT-Version passt, und starte das Spiel neu. Hilft das nicht, melde es unter {support}."),
            };
            t.Bodies[NoticeId.ServerNoArena] = new[]
            {
                L("Die Arena-Karten werden nicht angeboten: Der SPT-Server konnte Escape from Tarkov: Arena nicht verifizieren ({why}), obwohl dieses Spiel es gefunden hat."),
                L("{action}"),
            };
            t.Bodies[NoticeId.ServerUnknown] = new[]
            {
                L("Der SPT-Server bietet die Arena-Karten nicht an und hat nicht gesagt, warum: Sein ArenaMapPort fehlt, ist älter als das ArenaMapPort dieses Spiels ({ver}) oder konnte Arena nicht finden."),
                L("Schließe den Server, installiere beide Teile von ArenaMapPort aus demselben Release-ZIP neu und starte dann den Server und dieses Spiel neu. Die Server-Konsole nennt den Grund in Zeilen, die mit [ArenaMapPort] beginnen. Läuft der Server auf einem anderen PC? Frage die Person, die ihn betreibt."),
            };
            t.Bodies[NoticeId.ServerNoAnswer] = new[]
            {
                L("Die Arena-Karten werden nicht angeboten, und der SPT-Server hat ArenaMapPorts Frage nach dem Grund nicht beantwortet (Zeitüberschreitung oder Fehler)."),
                L("Starte den SPT-Server und danach dieses Spiel neu. Wenn das wieder passiert, nennt die Server-Konsole den Grund in Zeilen, die mit [ArenaMapPort] beginnen."),
            };
            t.Bodies[NoticeId.ServerAllFailed] = new[]
            {
                L("Der SPT-Server konnte keine Arena-Karte registrieren ({why})."),
                L("Schließe den Server, installiere die ArenaMapPort-Serverdateien (SPT_Runtime\\user\\mods\\ArenaMapPort) aus dem Release-ZIP neu und starte ihn wieder. Die Konsole nennt den Grund in Zeilen, die mit [ArenaMapPort] beginnen."),
            };
            t.Bodies[NoticeId.ServerSomeMissing] = new[]
            {
                L("Der SPT-Server bietet {maps} nicht an, dieses Spiel kennt sie aber. Das ArenaMapPort des Servers ist wahrscheinlich älter als das dieses Spiels ({ver})."),
                L("Schließe den SPT-Server (ein laufender Server sperrt seine DLL), kopiere den Ordner SPT_Runtime aus demselben Release-ZIP über die Installation (vorhandene Dateien überschreiben) und starte ihn neu. Konsolenzeilen, die mit [ArenaMapPort] beginnen, zeigen Details."),
            };
            t.Bodies[NoticeId.ServerSomeFailed] = new[]
            {
                L("Der SPT-Server konnte {maps} nicht registrieren ({why})."),
                L("Schließe den Server, installiere die ArenaMapPort-Serverdateien (SPT_Runtime\\user\\mods\\ArenaMapPort) aus dem Release-ZIP neu und starte ihn neu. Konsolenzeilen, die mit [ArenaMapPort] beginnen, zeigen den Grund."),
            };
            t.Bodies[NoticeId.InstallIncomplete] = new[]
            {
                L("Die Dateien von ArenaMapPort für {maps} sind unvollständig (fehlend: {n}, zum Beispiel {file})."),
                L("Entpacke das komplette Release-ZIP erneut (Client-Ordner BepInEx\\plugins\\vallerel-ArenaMapPort mit seinen Bundles und Keys) und starte dann das Spiel neu."),
            };

            t.Whys[NoticeWhy.FolderMissing] = "der Ordner existiert nicht";
            t.Whys[NoticeWhy.ExeMissing] = "EscapeFromTarkovArena.exe liegt nicht darin";
            t.Whys[NoticeWhy.ManifestBad] = "seine Launcher-Dateiliste fehlt oder sieht nicht nach Arena aus";
            t.Whys[NoticeWhy.ServerNotRegistered] = "auf dem Server-PC gibt es keinen Launcher-Eintrag für Arena";
            t.Whys[NoticeWhy.ServerRegistryUnreadable] = "der Server kann die Windows-Registry nicht lesen";
            t.Whys[NoticeWhy.ServerOverrideIgnored] = "seine arena-install.json wurde ignoriert: kein gültiges JSON oder kein Textwert \"installPath\"";
            t.Whys[NoticeWhy.ServerOverrideFolderMissing] = "der in arena-install.json eingetragene Ordner existiert nicht";
            t.Whys[NoticeWhy.ServerOverrideNotArena] = "EscapeFromTarkovArena.exe liegt nicht in diesem Ordner";
            t.Whys[NoticeWhy.ServerOverrideManifest] = "die Launcher-Dateiliste in diesem Ordner fehlt oder ist ungültig";
            t.Whys[NoticeWhy.ServerFolderBad] = "der Arena-Ordner, den der Launcher auf dem Server-PC nennt, kann nicht verwendet werden";
            t.Whys[NoticeWhy.ServerFilesMismatch] = "seine Arena-Dateien sind unvollständig oder verändert";
            t.Whys[NoticeWhy.ServerCheckFailed] = "seine Prüfung ist unerwartet fehlgeschlagen";
            t.Whys[NoticeWhy.MapDataBad] = "seine Kartendaten fehlen oder sind beschädigt";
            t.Whys[NoticeWhy.RegistrationFailed] = "die Registrierung ist fehlgeschlagen";
            t.Whys[NoticeWhy.NavUnverified] = "Arena wurde nicht verifiziert";
            t.Whys[NoticeWhy.NavFileMissing] = "die Datei fehlt";
            t.Whys[NoticeWhy.NavDamaged] = "die Datei ist beschädigt";
            t.Whys[NoticeWhy.NavNoKey] = "seine Entsperr-Datei konnte nicht verwendet werden";

            // The German actions keep the same "\n{json}\n" layout, so the JSON example stands on
            // its own line in both languages.
            t.Actions[NoticeAction.CreateOverride] = "Wenn der Server auf diesem PC läuft, lege {ovr} an (erstelle bei Bedarf den Ordner config; der Name muss auf .json enden, nicht auf .json.txt) mit diesem Inhalt:\n{json}\nStarte danach den Server neu. Läuft er auf einem anderen PC, frage die Person, die ihn betreibt.";
            t.Actions[NoticeAction.FixIgnored] = "Die Datei {ovr} existiert, konnte aber nicht verwendet werden und wurde deshalb ignoriert. Schreibe sie genau so, mit jedem Backslash im Pfad verdoppelt (\\\\) oder als /:\n{json}\nStarte danach den Server neu.";
            t.Actions[NoticeAction.FixOverridePath] = "Korrigiere den Pfad in {ovr} oder lösche diese Datei, damit der Eintrag des Launchers genutzt wird, und starte dann den Server neu.";
            t.Actions[NoticeAction.FixServerFolder] = "Installiere oder aktualisiere Arena mit dem Battlestate-Games-Launcher auf dem Server-PC neu und starte dann den Server neu.";
            t.Actions[NoticeAction.FilesMismatch] = "Lass den Battlestate-Games-Launcher das Update von Arena auf dem Server-PC beenden oder prüfe dort die Installation und starte dann den Server neu.";
            t.Actions[NoticeAction.CheckFailed] = "Starte den SPT-Server neu. Wenn das wieder passiert, schicke seine Konsolenzeilen, die mit [ArenaMapPort] beginnen, an {support}.";

            // The German toast bodies start with a capital letter after the prefix.
            t.Bodies[NoticeId.CheckPending] = new[]
            {
                L("Deine Arena-Installation wird noch geprüft (langsame Platte oder nicht erreichbarer Pfad). Die Arena-Karten laden, sobald die Prüfung besteht."),
            };
            t.Bodies[NoticeId.SelectionReminder] = new[]
            {
                L("Die Arena-Karten sind nicht verfügbar ({short}). {fix}"),
            };
            // Uses the same two-entry layout as the English reminders: the short reason, then the
            // fix.
            t.Reminders[ReminderGroup.ArenaNotFound] = new[] { "Arena wurde auf diesem PC nicht gefunden", "Installiere Arena mit dem Launcher oder setze F12 > ArenaInstallPath und starte neu." };
            t.Reminders[ReminderGroup.ClientUnusable] = new[] { "die Arena-Installation kann nicht verwendet werden", "Repariere Arena oder korrigiere F12 > ArenaInstallPath und starte neu." };
            t.Reminders[ReminderGroup.ServerNoOffer] = new[] { "der SPT-Server bietet sie nicht an", "Installiere das ArenaMapPort des Servers neu und starte den Server neu." };
            t.Reminders[ReminderGroup.ServerNoVerify] = new[] { "der Server konnte Arena nicht verifizieren", "Lege die arena-install.json des Servers an oder korrigiere sie (siehe README) und starte ihn neu." };
            t.Reminders[ReminderGroup.ClientCheck] = new[] { "die Prüfung deiner Arena-Installation wurde nicht fertig", "Starte das Spiel neu; die mit [Arena] markierten Zeilen in BepInEx\\LogOutput.log sagen mehr." };
            t.Reminders[ReminderGroup.ClientBuild] = new[] { "dieser ArenaMapPort-Build passt nicht zu deiner Spielversion", "Installiere die ArenaMapPort-Version für deine SPT-Version und starte neu." };
            t.Reminders[ReminderGroup.ServerNoAnswer] = new[] { "der SPT-Server hat nicht geantwortet", "Starte den SPT-Server und danach dieses Spiel neu." };
            t.Reminders[ReminderGroup.ServerArena] = new[] { "die Arena-Installation des Servers kann nicht verwendet werden", "Repariere oder aktualisiere Arena auf dem Server-PC und starte den Server neu." };
            t.Reminders[ReminderGroup.ServerCheck] = new[] { "die Arena-Prüfung des Servers ist fehlgeschlagen", "Starte den SPT-Server neu. Wenn das wieder passiert, sieh in seiner Konsole nach." };

            t.Bodies[NoticeId.NavMeshMissing] = new[]
            {
                L("{Map}: Die Navigationsdaten konnten nicht geladen werden ({why}); Bots bewegen sich nicht. Installiere den kompletten Client-Ordner neu. Details: BepInEx\\LogOutput.log, Zeilen [NavMesh]."),
            };
            t.Bodies[NoticeId.MapFileDamaged] = new[]
            {
                L("Eine Kartendatei für {Map} hat während des Raids eine Beschädigung gemeldet ({file}). Installiere den kompletten Client-Ordner neu. Details: BepInEx\\LogOutput.log, Zeilen [Bundles]."),
            };
            t.Bodies[NoticeId.KeyUpdated] = new[]
            {
                L("{Map} lässt sich nicht öffnen: Arena {inst} ist installiert, aber dieses ArenaMapPort wurde für Arena {built} gebaut, und Dateien, die es braucht, haben sich geändert."),
                L("Installiere die neueste ArenaMapPort-Version, die die passenden Entsperr-Dateien enthält, und starte dann das Spiel neu."),
            };

            t.Bodies[NoticeId.KeyArenaOlder] = new[]
            {
                L("{Map} lässt sich nicht öffnen: Dieses ArenaMapPort wurde für Arena {built} gebaut, aber Arena {inst} ist installiert."),
                L("Aktualisiere Arena im Battlestate-Games-Launcher und starte dann das Spiel neu."),
            };
            t.Bodies[NoticeId.KeyDiffers] = new[]
            {
                L("{Map} lässt sich nicht öffnen: Die Arena-Dateien, aus denen sie gebaut ist, passen nicht zur Entsperr-Datei von ArenaMapPort (Arena {inst})."),
                L("Repariere Arena im Battlestate-Games-Launcher (beschädigte oder veränderte Dateien) und starte dann das Spiel neu. Wenn es dabei bleibt, braucht deine Arena-Version ein ArenaMapPort-Update."),
            };
            t.Bodies[NoticeId.KeyUnreadable] = new[]
            {
                L("{Map} lässt sich nicht öffnen: ArenaMapPort kann eine benötigte Arena-Datei nicht lesen (sie ist gesperrt oder der Zugriff wurde verweigert)."),
                L("Schließe den Launcher und jeden Scan des Arena-Ordners, prüfe die Berechtigungen des Ordners und starte dann das Spiel neu."),
            };
            t.Bodies[NoticeId.KeyFileBad] = new[]
            {
                L("{Map} lässt sich nicht öffnen: Die Entsperr-Datei von ArenaMapPort dafür ({file}) fehlt oder ist beschädigt."),
                L("Installiere ArenaMapPort neu und kopiere den kompletten Client-Ordner (BepInEx\\plugins\\vallerel-ArenaMapPort samt Ordner keys), dann starte das Spiel neu."),
            };
            t.Bodies[NoticeId.KeyInternal] = new[]
            {
                L("{Map} lässt sich nicht öffnen: Beim Lesen deiner Arena-Dateien ist ein interner Fehler aufgetreten ({detail})."),
                L("Starte das Spiel neu. Wenn das wieder passiert, schicke die mit [BundleKeys] markierten Zeilen aus BepInEx\\LogOutput.log an {support}."),
            };
            t.Bodies[NoticeId.BundleBad] = new[]
            {
                L("{Map} konnte nicht geladen werden: Eine der Kartendateien von ArenaMapPort fehlt oder ist beschädigt ({file})."),
                L("Installiere ArenaMapPort neu und kopiere den kompletten Client-Ordner (Bundles und Keys inklusive), dann starte das Spiel neu. Details: BepInEx\\LogOutput.log, Zeilen mit [Bundles]."),
            };
            t.Bodies[NoticeId.LoadNoCause] = new[]
            {
                L("{Map} wurde nicht gestartet, und ArenaMapPort hat dafür keine Ursache aufgezeichnet."),
                L("Sieh in BepInEx\\LogOutput.log (Zeilen mit [Arena], [Bundles], [BundleKeys], [NavMesh]) und im Logs-Ordner des Spiels (die errors.log der neuesten Sitzung) nach und schicke sie an {support}."),
            };
            return t;
        }

        /// <summary>
        /// One body line: its template text, and whether it is kept only for the Menu lead.
        /// </summary>
        private struct Line
        {
            internal readonly string Text;
            internal readonly bool MenuOnly;
            internal Line(string text, bool menuOnly) { Text = text; MenuOnly = menuOnly; }
        }

        /// <summary>
        /// One language's texts: bodies per notice id, and the sub-templates that {lead}, {why},
        /// {action}, {short} and {fix} resolve through.
        /// </summary>
        private sealed class Table
        {
            internal readonly Dictionary<NoticeId, Line[]> Bodies = new Dictionary<NoticeId, Line[]>();
            internal readonly Dictionary<NoticeLead, string> Leads = new Dictionary<NoticeLead, string>();
            internal readonly Dictionary<NoticeWhy, string> Whys = new Dictionary<NoticeWhy, string>();
            internal readonly Dictionary<NoticeAction, string> Actions = new Dictionary<NoticeAction, string>();
            /// <summary>
            /// In both tables each array holds two strings, read at indexes 0 and 1 by ReminderPart
            /// and SubTemplates.
            /// </summary>
            internal readonly Dictionary<ReminderGroup, string[]> Reminders = new Dictionary<ReminderGroup, string[]>();
        }

        /// <summary>
        /// Both tables are built once, by static initializers that run in textual order after
        /// PlaceholderPattern. The build methods only create lines and fill dictionaries, so they
        /// depend on nothing else in the class.
        /// </summary>
        private static readonly Table English = BuildEnglish();
        private static readonly Table German = BuildGerman();
    }
}
