namespace ArenaMapPort.Client {
    // What an event in the noise probe's ring says happened. Writers that name a kind differently
    // from the readers use the aliases at the end: one value, so the readers find them.
    enum NoiseEv {
        SpecStart, SpecStop, SpecOnset, AmbStart, AmbRestart, AmbStop, Prop, Room, RoomReverb, RoomShot,
        Gate, Puddle, Rain, RainPlay, Config, Reset, Life, Hitch, Gc, Mark, Burst, SelfTest, Bed,
        Onset = SpecOnset,
        Step = Puddle,
        RainSwap = Rain,
        // A bed stop: Bed with A = 0 (a start is Bed with A = 1).
        BedEnd = Bed
    }

    // One ring entry; L1 and L2 are interned labels.
    struct NoiseEvent {
        public double Time;
        public double Dsp;
        public NoiseEv Kind;
        public int A, B;
        public float V1, V2;
        public int L1, L2;
    }

    enum NoiseProbeMode { Off, Detect, Capture }

    enum NoiseCaptureDecision { Start, Extend, Refuse }
}

// Why a spectator voice stopped (B of a SpecStop event).
enum NoiseStopReason { Ended, Dead, Reset, Slot, Toggle, NotStarted, NoServices, Disable, StopAll }
