/*
 * Chooses which user-facing notice to show and fills a MapNoticePlan with placeholder values, a
 * why, an action and a reminder group. SelectMenu runs its checks in a fixed order (client gate,
 * skipped hooks, server offer state, missing local files) and returns the first one that applies.
 * SelectAttempt takes the latest usable load failure record and maps it to a client, key or bundle
 * notice. The remaining Select methods each build a single notice for a pending check, a nav mesh
 * problem or a damaged file. Plans carry ids and values only; MapNoticeText supplies the kind and
 * wording.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ArenaMapPort.Crypto;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>사용자가 읽는 상태 통지를 고르는 곳.</summary>
    internal static class MapNoticeSelector
    {
        // =====================================================================================
        // 메뉴가 함께 쓰는 판정을 맡는 자리.
        // =====================================================================================

        internal static MapNoticePlan SelectMenu(MapAvailabilityInput input)
        {
            // A null result means no notice, whether notices are off or no check found a problem.
            if (input == null || !input.NoticesEnabled) return null;

            MapNoticePlan plan = SelectMenuCore(input);
            if (plan == null) return null;

            // The common fields are stamped here once, after a plan exists, so each branch in
            // SelectMenuCore only sets what is specific to its notice.
            plan.Lead = NoticeLead.Menu;
            plan.Set("ver", input.ClientVersion);
            // The group depends on Action as well as Id, so ServerNoArena must set Action before
            // this line runs.
            plan.Reminder = ReminderOf(plan.Id, plan.Action);
            plan.LogSummary = MapNoticeInputs.DescribeSummary(input);
            return plan;
        }

        private static MapNoticePlan SelectMenuCore(MapAvailabilityInput input)
        {
            GateSnapshot gate = input.Gate;
            // No verdict is given while the client gate is still running; the menu shows nothing
            // until it ends.
            if (gate.State == GateState.Running) return null;

            // 1) 이 PC가 자기 파일을 쓸 수 있는지부터 본다.
            if (MapNoticeInputs.ClassifyClient(gate, out NoticeId clientId, out NoticeWhy clientWhy))
                return ClientPlan(clientId, clientWhy, gate);

            // 2) 로드를 건 맵이 건너뛰어진 경우.
            if (input.SkippedHooks.Count > 0)
                return new MapNoticePlan(NoticeId.ClientHookMissing)
                    .Set("detail", input.SkippedHooks[0]);

            // 3) 서버가 답하지 않아 아직 모르는 경우.
            MapNoticePlan server = SelectServer(input);
            // The order matters: a server-side problem outranks missing local files, so the
            // missing-file count is not reported while the server lacks maps.
            if (server != null) return server;

            // 4) 가진 파일이 부족한 경우.
            if (input.Files != null && input.Files.MissingCount > 0)
                return new MapNoticePlan(NoticeId.InstallIncomplete)
                    .Set("maps", MapNoticeInputs.JoinNames(input.Files.MapNames))
                    .Set("n", input.Files.MissingCount.ToString(CultureInfo.InvariantCulture))
                    .Set("file", input.Files.FirstMissing);

            return null;
        }

        private static MapNoticePlan ClientPlan(NoticeId id, NoticeWhy why, GateSnapshot gate)
        {
            var plan = new MapNoticePlan(id) { Why = why };
            // Only these three ids get values; any other id from ClassifyClient gets a plan with
            // just Why set.
            switch (id)
            {
                case NoticeId.ClientFolderBad:
                    plan.Set("path", gate.InstallPath);
                    break;
                case NoticeId.ClientIncomplete:
                    plan.Set("path", gate.InstallPath)
                        .Set("n", gate.MismatchCount.ToString(CultureInfo.InvariantCulture));
                    break;
                case NoticeId.ClientCheckFailed:
                    // The fallback chain keeps the detail placeholder from being null.
                    plan.Set("detail", gate.FailureDetail ?? gate.Reason ?? "the check did not run");
                    break;
            }
            return plan;
        }

        private static MapNoticePlan SelectServer(MapAvailabilityInput input)
        {
            // The server branch applies only after the local gate has verified and the offered
            // list is known; otherwise the check falls through to local files.
            if (!input.Gate.Verified || !input.OfferedKnown) return null;

            IReadOnlyList<MapInfo> missing = input.MissingMaps;
            // Nothing missing means the server offers every map the client has.
            if (missing.Count == 0) return null;

            // Status is used only on a successful probe; a null status makes later steps treat the
            // server's view as unknown.
            ServerStatusView status = input.Probe.State == ProbeState.Ok ? input.Probe.Status : null;

            // An empty offered list means the server offers nothing at all; otherwise only some
            // maps are absent.
            MapNoticePlan plan = input.Offered.Count == 0
                ? NoneOffered(input, status)
                : SomeOffered(input, status, missing);

            if (plan != null && status != null) plan.ServerVersion = status.ServerVersion;
            return plan;
        }

        private static MapNoticePlan NoneOffered(MapAvailabilityInput input, ServerStatusView status)
        {
            switch (input.Probe.State)
            {
                case ProbeState.Ok:
                    // Without a status, or when the server's gate did not run, nothing more
                    // specific can be said.
                    if (status == null || status.GateNotRun) return new MapNoticePlan(NoticeId.ServerUnknown);
                    // The gate verified yet nothing is offered: only when every registered map
                    // reports failure is this called AllFailed.
                    if (status.GateVerified)
                    {
                        return AllRegisteredMapsFailed(input, status)
                            ? new MapNoticePlan(NoticeId.ServerAllFailed) { Why = MapFailureWhy(status, input.Maps) }
                            : new MapNoticePlan(NoticeId.ServerUnknown);
                    }

                    // Only these two gate states lead to ServerNoArena; any other state string
                    // stays ServerUnknown.
                    if (string.Equals(status.GateState, "not_verified", StringComparison.Ordinal)
                        || string.Equals(status.GateState, "error", StringComparison.Ordinal))
                        return ServerNoArena(input, status);
                    return new MapNoticePlan(NoticeId.ServerUnknown);

                case ProbeState.NotFound:   // 서버가 보고를 켜지 않았다.
                case ProbeState.Unavailable:// 닿지 않는다 — 닿지 않는 이유를 둘로 단정하지 않는다.
                case ProbeState.Unreadable: // 사용할 수 없는 답.
                    return new MapNoticePlan(NoticeId.ServerUnknown);

                // Any other probe state, for example one that never got an answer, ends here.
                default:                    // 끝내 답을 확인하지 못했다.
                    return new MapNoticePlan(NoticeId.ServerNoAnswer);
            }
        }

        private static MapNoticePlan SomeOffered(MapAvailabilityInput input, ServerStatusView status,
            IReadOnlyList<MapInfo> missing)
        {
            // Without a status, failed maps cannot be told apart from missing ones, so every
            // missing map is reported as missing.
            if (status != null)
            {
                var failed = new List<MapInfo>();
                foreach (MapInfo map in missing)
                {
                    ServerMapStatus entry = status.FindMap(map.Key);
                    // A map with no server entry counts as missing, not as failed.
                    if (entry != null && entry.Failed) failed.Add(map);
                }

                // Failures take precedence, and the names list only the failed maps; with A and B
                // missing and only A reported as failed, the notice names A alone.
                if (failed.Count > 0)
                    return new MapNoticePlan(NoticeId.ServerSomeFailed) { Why = MapFailureWhy(status, failed) }
                        .Set("maps", NamesOf(failed));
            }

            return new MapNoticePlan(NoticeId.ServerSomeMissing).Set("maps", NamesOf(missing));
        }

        private static bool AllRegisteredMapsFailed(MapAvailabilityInput input, ServerStatusView status)
        {
            // An empty map list returns false, so an empty set is never reported as all failed.
            if (input.Maps.Count == 0) return false;
            foreach (MapInfo map in input.Maps)
            {
                ServerMapStatus s = status.FindMap(map.Key);
                if (s == null || !s.Failed) return false;
            }
            return true;
        }

        private static NoticeWhy MapFailureWhy(ServerStatusView status, IReadOnlyList<MapInfo> maps)
        {
            // MapDataBad only when every failed map's cause is base_json_parse or
            // base_json_missing; the first other cause returns RegistrationFailed at once, and no
            // failed map at all also gives RegistrationFailed.
            bool any = false;
            foreach (MapInfo map in maps)
            {
                ServerMapStatus s = status.FindMap(map.Key);
                if (s == null || !s.Failed) continue;
                any = true;

                if (!string.Equals(s.Cause, "base_json_parse", StringComparison.Ordinal)
                    && !string.Equals(s.Cause, "base_json_missing", StringComparison.Ordinal))
                    return NoticeWhy.RegistrationFailed;
            }

            return any ? NoticeWhy.MapDataBad : NoticeWhy.RegistrationFailed;
        }

        private static string NamesOf(IReadOnlyList<MapInfo> maps)
        {
            var names = new List<string>();
            foreach (MapInfo map in maps) names.Add(map.Name);
            return MapNoticeInputs.JoinNames(names);
        }

        private static MapNoticePlan ServerNoArena(MapAvailabilityInput input, ServerStatusView status)
        {
            // The action chosen here later picks the reminder group in ReminderOf.
            ClassifyServerGate(status, out NoticeWhy why, out NoticeAction action);
            return new MapNoticePlan(NoticeId.ServerNoArena) { Why = why, Action = action }
                .Set("json", MapNoticeText.BuildJsonExample(input.Gate.InstallPath));
        }

        /// <summary>서버 아레나 폴더판정 원인을 세부 문구와 사용자 행동으로 바꾼다.</summary>
        internal static void ClassifyServerGate(ServerStatusView status, out NoticeWhy why, out NoticeAction action)
        {
            // 사유 번호는 '받아 보았고 알 때만' 믿는다.
            var cause = status.GateCauseKnown ? status.GateCause : ArenaInstallCause.CheckFailed;

            // "used" can also be inferred from GateSource being "override", while "ignored" comes
            // only from OverrideFile.
            bool ignoredOverride = string.Equals(status.OverrideFile, "ignored", StringComparison.Ordinal);
            bool usedOverride = string.Equals(status.OverrideFile, "used", StringComparison.Ordinal)
                             || string.Equals(status.GateSource, "override", StringComparison.Ordinal);

            // This runs first, so an error state wins over any cause; a zero cause value is
            // treated the same as CheckFailed.
            if (string.Equals(status.GateState, "error", StringComparison.Ordinal)
                || cause == ArenaInstallCause.CheckFailed || (int)cause == 0)
            {
                why = NoticeWhy.ServerCheckFailed; action = NoticeAction.CheckFailed;
                return;
            }
            // For a missing registry entry, an ignored override takes priority: the user is asked
            // to fix that file rather than create a new one.
            if (cause == ArenaInstallCause.RegistryUnavailable || cause == ArenaInstallCause.NotRegistered)
            {
                if (ignoredOverride) { why = NoticeWhy.ServerOverrideIgnored; action = NoticeAction.FixIgnored; }
                else
                {
                    why = cause == ArenaInstallCause.NotRegistered
                        ? NoticeWhy.ServerNotRegistered : NoticeWhy.ServerRegistryUnreadable;
                    action = NoticeAction.CreateOverride;
                }
                return;
            }
            // The mismatch check comes before the override check, so a mismatched folder reads as
            // a mismatch even when it was reached through an override.
            if (cause == ArenaInstallCause.FilesMismatch)
            {
                why = NoticeWhy.ServerFilesMismatch; action = NoticeAction.FilesMismatch;
                return;
            }
            // The remaining causes point at the override path when one was used, with a
            // cause-specific why; otherwise the server folder is reported as bad.
            if (usedOverride)
            {
                why = cause == ArenaInstallCause.NotArenaFolder ? NoticeWhy.ServerNotArena
                    : cause == ArenaInstallCause.FolderMissing ? NoticeWhy.ServerFolderMissing : NoticeWhy.ServerFolderBad;
                action = NoticeAction.FixOverridePath;
                return;
            }
            why = NoticeWhy.ServerFolderBad; action = NoticeAction.FixServerFolder;
        }

        // =====================================================================================
        // 재알림 묶음 배치는 선택이 들고 간다. 보냄 쪽은 값만 받아 적는다.
        // =====================================================================================

        internal static ReminderGroup ReminderOf(NoticeId id) { return ReminderOf(id, NoticeAction.None); }

        /// <summary>
        /// Ids not listed here, such as key, bundle and partial-offer notices, get None.
        /// </summary>
        internal static ReminderGroup ReminderOf(NoticeId id, NoticeAction action)
        {
            switch (id)
            {
                case NoticeId.ClientNoArena:
                case NoticeId.ClientRegistryUnreadable:
                    return ReminderGroup.ArenaNotFound;

                case NoticeId.ClientOverrideBad:
                case NoticeId.ClientFolderBad:
                case NoticeId.ClientIncomplete:
                    return ReminderGroup.ClientUnusable;

                case NoticeId.ClientCheckFailed:
                case NoticeId.ClientCheckSlow:
                    return ReminderGroup.ClientCheck;

                case NoticeId.ClientHookMissing:
                    return ReminderGroup.ClientBuild;

                case NoticeId.ServerNoArena:
                    // 사용자 조치가 다른 경우를 같은 묶음으로 두지 않는다.
                    if (action == NoticeAction.CreateOverride || action == NoticeAction.FixIgnored)
                        return ReminderGroup.ServerArena;
                    if (action == NoticeAction.CheckFailed)
                        return ReminderGroup.ServerCheck;
                    return ReminderGroup.ServerNoVerify;

                case NoticeId.ServerUnknown:
                case NoticeId.ServerAllFailed:
                    return ReminderGroup.ServerNoOffer;

                case NoticeId.ServerNoAnswer:
                    return ReminderGroup.ServerNoAnswer;

                default:
                    return ReminderGroup.None;
            }
        }

        // =====================================================================================
        // 로드 시도
        // =====================================================================================

        internal static MapNoticePlan SelectAttempt(AttemptFailureInput input)
        {
            if (input == null) return null;

            // 과정이 여러 개면 맨 끝 과정이 돌리던 바퀴다.
            MapLoadFailure primary = null;
            // Null and NavMesh records are skipped; >= means that when sequences are equal, the
            // later record in the list wins.
            foreach (MapLoadFailure record in input.Records)
            {
                if (record == null || record.Kind == MapLoadFailureKind.NavMesh) continue;
                if (primary == null || record.Sequence >= primary.Sequence) primary = record;
            }

            MapNoticePlan plan;

            if (primary == null)
            {
                // Without a usable record, a player cancel, a reached start or a reported native
                // error suppresses the notice; any other outcome gets LoadNoCause.
                if (input.CanceledByPlayer || input.ReachedStarted || input.NativeErrorReported) return null;
                plan = new MapNoticePlan(NoticeId.LoadNoCause);
            }
            else if (primary.Kind == MapLoadFailureKind.Client)
            {
                // A missing gate is replaced with a NotStarted snapshot so ClassifyClient always
                // gets a value.
                GateSnapshot gate = input.Gate ?? GateSnapshot.From(GateState.NotStarted, null, null);
                // When the gate yields no client verdict, ClientCheckSlow is shown instead.
                if (!MapNoticeInputs.ClassifyClient(gate, out NoticeId id, out NoticeWhy why))
                    plan = new MapNoticePlan(NoticeId.ClientCheckSlow);
                else
                    plan = ClientPlan(id, why, gate);
                // Only this branch assigns a reminder group; key and bundle plans keep the
                // default.
                plan.Reminder = ReminderOf(plan.Id, plan.Action);
            }
            else if (primary.Kind == MapLoadFailureKind.Key)
            {
                plan = KeyPlan(primary, input);
            }
            else
            {
                // Every other kind is reported as a bad bundle, with "?" standing in for a missing
                // file name.
                plan = new MapNoticePlan(NoticeId.BundleBad).Set("file", primary.File ?? "?");
            }

            plan.Lead = NoticeLead.Attempt;
            plan.Set("Map", input.MapName).Set("ver", input.ClientVersion);
            // The server part of the summary is fixed text, since this path never consults server
            // status.
            plan.LogSummary = "client=" + (input.Gate == null ? "unknown" : input.Gate.LogCode)
                              + " server=not_needed offered=?/?";
            return plan;
        }

        /// <summary>버전 번호가 아니라 파일 정체성이 맞지 않았음을 직접 뜻한다.</summary>
        private static MapNoticePlan KeyPlan(MapLoadFailure record, AttemptFailureInput input)
        {
            // The installed version comes from the record and falls back to the gate's manifest
            // version when the record's value is blank.
            string instVer = !string.IsNullOrWhiteSpace(record.InstalledVersion)
                ? record.InstalledVersion
                : input.Gate?.ManifestVersion;
            string builtVer = record.BuiltFor;

            NoticeId id;
            switch (record.KeyCause)
            {
                case KeyFailure.SizeDiffers:
                case KeyFailure.ContentDiffers:
                    // Example: installed 1.2 against built 1.10 compares 2 with 10, giving order
                    // -1 and KeyOlderBuild; equal or unparsable versions give KeyDiffers.
                    id = TryCompareVersions(instVer, builtVer, out int order) && order != 0
                        ? (order > 0 ? NoticeId.KeyNewerBuild : NoticeId.KeyOlderBuild)
                        : NoticeId.KeyDiffers;
                    break;
                case KeyFailure.ArenaFileUnreadable:
                    id = NoticeId.KeyUnreadable;
                    break;
                case KeyFailure.KeyFileMissing:
                case KeyFailure.KeyFileInvalid:
                    id = NoticeId.KeyFileBad;
                    break;
                default:
                    id = NoticeId.KeyInternal;
                    break;
            }

            return new MapNoticePlan(id)
                .Set("inst", instVer)
                .Set("built", builtVer)
                .Set("file", record.File ?? input.MapKey + ".json")
                .Set("detail", record.Detail);
        }

        /// <summary>숫자만 비교한다. 어느 쪽이 새것인지 알 수 없으면 실패다.</summary>
        internal static bool TryCompareVersions(string a, string b, out int order)
        {
            // Both strings must parse; the shorter one is padded with zeros, so "1.2" and "1.2.0"
            // compare equal with order 0.
            order = 0;
            if (!TryParseVersion(a, out long[] pa)) return false;
            if (!TryParseVersion(b, out long[] pb)) return false;

            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                long x = i < pa.Length ? pa[i] : 0;
                long y = i < pb.Length ? pb[i] : 0;
                if (x != y) { order = x > y ? 1 : -1; return true; }
            }
            return true;
        }

        private static bool TryParseVersion(string text, out long[] parts)
        {
            parts = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string[] tokens = text.Trim().Split('.');
            // At most eight dot-separated parts are accepted.
            if (tokens.Length == 0 || tokens.Length > 8) return false;

            var numbers = new long[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                // Empty parts, as in "1..2" or a trailing dot, are rejected, and nine digits at
                // most keep each part well inside a long.
                if (token.Length == 0 || token.Length > 9) return false;
                long value = 0;
                foreach (char c in token)
                {
                    // Any non-digit, such as a sign or a suffix like "-beta", fails the whole
                    // parse.
                    if (c < '0' || c > '9') return false;
                    value = checked(value * 10 + (c - '0'));
                }
                numbers[i] = value;
            }

            parts = numbers;
            return true;
        }

        // =====================================================================================
        // 둘러보기와 손실
        // =====================================================================================

        internal static MapNoticePlan SelectPending(string clientVersion)
        {
            return new MapNoticePlan(NoticeId.CheckPending).Set("ver", clientVersion);
        }

        internal static MapNoticePlan SelectNavMesh(string mapName, NavMeshCause cause, string clientVersion)
        {
            NoticeWhy why;
            // Causes not listed here are reported as damaged.
            switch (cause)
            {
                case NavMeshCause.Unverified: why = NoticeWhy.NavUnverified; break;
                case NavMeshCause.FileMissing: why = NoticeWhy.NavFileMissing; break;
                case NavMeshCause.NoKey: why = NoticeWhy.NavNoKey; break;
                default: why = NoticeWhy.NavDamaged; break;
            }

            return new MapNoticePlan(NoticeId.NavMeshMissing) { Why = why }
                .Set("Map", mapName).Set("ver", clientVersion);
        }

        internal static MapNoticePlan SelectFileDamaged(string mapName, string file, string clientVersion)
        {
            return new MapNoticePlan(NoticeId.MapFileDamaged)
                .Set("Map", mapName).Set("file", file ?? "?").Set("ver", clientVersion);
        }
    }

    /// <summary>완성된 통지 선택지다. 문구와 선택을 나눈다.</summary>
    internal sealed class MapNoticePlan
    {
        internal MapNoticePlan(NoticeId id) { Id = id; }

        internal NoticeId Id { get; }
        internal NoticeLead Lead { get; set; }
        /// <summary>
        /// Keys are compared ordinally; Set overwrites an existing key.
        /// </summary>
        internal Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        // 같은 원인을 조치별·실패별로 세분하면 같은 놈을 보고 놓친다. 그래서 묶음을 값으로 든다.
        internal NoticeWhy Why { get; set; }
        internal NoticeAction Action { get; set; }
        internal ReminderGroup Reminder { get; set; }

        /// <summary>상세에 뜨는 서버 패키지 버전이다.</summary>
        internal string ServerVersion { get; set; }

        /// <summary>로그 한 줄로 적는 판정 요약이다.</summary>
        internal string LogSummary { get; set; }
        /// <summary>
        /// Recomputed from Id on each read.
        /// </summary>
        internal NoticeKind Kind { get { return MapNoticeText.KindOf(Id); } }

        internal MapNoticePlan Set(string name, string value)
        {
            // Null values are stored as given; returning this lets calls chain.
            Values[name] = value;
            return this;
        }

        internal string Get(string name)
        {
            // An absent key and a stored null both read as null.
            return Values.TryGetValue(name, out string value) ? value : null;
        }
    }

    /// <summary>화면에 놓을 문구다.</summary>
    internal sealed class MapNoticeMessage
    {
        internal MapNoticeMessage(NoticeId id, NoticeKind kind, string reference,
            string caption, string text, bool scrolled)
        {
            Id = id; Kind = kind; Ref = reference; Caption = caption; Text = text; Scrolled = scrolled;
        }

        internal NoticeId Id { get; }
        internal NoticeKind Kind { get; }
        internal string Ref { get; }
        internal string Caption { get; }
        internal string Text { get; }
        internal bool Scrolled { get; }
    }
}
