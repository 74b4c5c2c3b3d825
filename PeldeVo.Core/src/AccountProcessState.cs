namespace PeldeVo.Core
{
    /// <summary>Where an account slot stands in the monitor.</summary>
    public enum AccountProcessState
    {
        /// <summary>Not asked to run, or stopped by the player.</summary>
        Idle,
        /// <summary>Picking a line and starting the game.</summary>
        Launching,
        /// <summary>The game runs but has no server connection yet.</summary>
        Launched,
        /// <summary>The game holds a connection to the server.</summary>
        Running,
        /// <summary>Waiting for a free slot under the client limit; tried again on every poll.</summary>
        Queuing,
        /// <summary>The last start failed; StatusText says why.</summary>
        Failed,
        /// <summary>Every line is at its per-PC cap.</summary>
        LinesExhausted,
        /// <summary>The game ended without a relaunch, or the account was logged in elsewhere.</summary>
        Stopped
    }
}
