/*
 * Shares one record per mixer and ambient parameter among all leases and counts its users. The
 * first acquire reads the current attenuation: a muted parent is lifted to 0 and marked Changed,
 * and any other non-zero value marks the record as yielded. IsNeutral reads the mixer again on
 * every call, re-opens a muted parent once after an audio device change, and yields for good once
 * the value leaves 0. Dispose lowers the count, and on the last release writes the saved value
 * back only if this code changed it and the mixer still reads 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ArenaMapPort.Client
{
    // Reference-count Native's shared ambient parents. Each claimed attenuation
    // is restored only when its final Equator owner releases and the mixer still
    // contains that owner's neutral value; non-neutral values are treated as
    // externally owned and preserved.
    internal sealed class AmbientBusLease : IDisposable
    {
        /// <summary>
        /// Static registry shared by every lease; lookup is by mixer and parameter, so two acquires
        /// of the same pair share one record and one count.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Makes the audio configuration subscription below happen once for the process, however
        /// many leases are taken.
        /// </summary>
        private static bool _installed;

        private sealed class Entry
        {
            internal AudioMixer Mixer;
            internal string Parameter;
            internal float Previous;
            internal int Users;
            internal bool Changed;
            internal bool Yielded;
            internal bool DeviceReset;
        }

        private Entry _entry;

        internal static AmbientBusLease Acquire(AudioMixer mixer, string parameter)
        {
            if (mixer == null || (parameter != "AmbientInVolume" && parameter != "AmbientOutVolume"))
                throw new ArgumentException("Only the native ambient parent buses may be leased");

            if (!_installed)
            {
                _installed = true;
                // Flags every live record so that its next IsNeutral read re-checks for a parent
                // sitting at the mute floor.
                AudioSettings.OnAudioConfigurationChanged += _ =>
                {
                    foreach (Entry entry in Entries)
                        entry.DeviceReset = true;
                };
            }

            Entry entry = Entries.Find(e => e.Mixer == mixer && e.Parameter == parameter);
            if (entry == null)
            {
                // Fails before anything is registered when the parameter cannot be read or holds
                // NaN or infinity, so no record exists for Dispose to restore.
                if (!mixer.GetFloat(parameter, out float previous)
                    || float.IsNaN(previous) || float.IsInfinity(previous))
                    throw new InvalidOperationException("Native ambient parent unavailable: " + parameter);
                entry = new Entry { Mixer = mixer, Parameter = parameter, Previous = previous };
                // Example: -80 is at the floor, so the parent is set to 0 and Changed tells
                // Dispose to put -80 back; -6 is neither muted nor 0, so the record yields and is
                // never written.
                if (previous <= -79.99f)
                {
                    if (!mixer.SetFloat(parameter, 0f))
                        throw new InvalidOperationException("Cannot open native ambient parent: " + parameter);
                    entry.Changed = true;
                }
                else if (!Mathf.Approximately(previous, 0f))
                {
                    entry.Yielded = true;
                }
                Entries.Add(entry);
            }
            // Counted even for yielded records, so the record leaves the registry only after its
            // last lease is disposed.
            entry.Users++;
            return new AmbientBusLease { _entry = entry };
        }

        internal bool IsNeutral
        {
            get
            {
                var entry = _entry;
                if (entry == null || entry.Yielded || entry.Mixer == null) return false;
                // Once another audio owner changes the shared parent, never add
                // our own delta beside it.
                if (!entry.Mixer.GetFloat(entry.Parameter, out float value))
                {
                    Yield(entry);
                    return false;
                }
                // After a device change, a parent found back at the mute floor is opened again
                // once; any other non-zero value still yields below.
                if (entry.DeviceReset)
                {
                    entry.DeviceReset = false;
                    if (value <= -79.99f)
                    {
                        if (!entry.Mixer.SetFloat(entry.Parameter, 0f))
                        {
                            Yield(entry);
                            return false;
                        }
                        entry.Changed = true;
                        value = 0f;
                    }
                }
                if (Mathf.Approximately(value, 0f)) return true;
                Yield(entry);
                return false;
            }
        }

        private static void Yield(Entry entry)
        {
            // Yielding is one-way, so the debug message is logged at most once per record.
            if (entry.Yielded) return;
            entry.Yielded = true;
            Plugin.Log.LogDebug("[AudioBus] " + entry.Parameter + " changed externally; preserving its mix");
        }

        public void Dispose()
        {
            Entry entry = _entry;
            _entry = null;
            // Clearing _entry first turns a second Dispose into a no-op instead of lowering the
            // shared count again.
            if (entry == null || --entry.Users != 0) return;

            Entries.Remove(entry);
            if (!entry.Changed || entry.Yielded || entry.Mixer == null) return;
            // Restores only while the mixer still reads 0; if another owner has moved the value
            // meanwhile, its value is kept.
            if (entry.Mixer.GetFloat(entry.Parameter, out float value)
                && Mathf.Approximately(value, 0f)
                && !entry.Mixer.SetFloat(entry.Parameter, entry.Previous))
                Plugin.Log.LogWarning("[AudioBus] Could not restore " + entry.Parameter);
        }
    }
}
