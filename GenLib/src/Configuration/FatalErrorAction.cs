namespace GenLib.Configuration
{
    /// <summary>
    /// What the crash reporter does after a fatal error.
    /// </summary>
    public enum FatalErrorAction
    {
        RestartProgram,
        RebootDevice
    }
}
