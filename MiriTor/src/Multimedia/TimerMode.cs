namespace Multimedia
{
    /// <summary>
    /// Specifies a one shot or periodic event
    /// </summary>
    public enum TimerMode 
    {
        /// <summary>
        /// The values are passed to the timer event call, so they must not be renumbered.
        /// </summary>
        OneShot   = 0, 
        Periodic  = 1,
    }
}
