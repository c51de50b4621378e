namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Receives a command's output line by line and builds its result.
    /// </summary>
    public interface ICommandResultParser<TResult>
    {
        TResult Result { get; }

        void OutputDataReceived(string data);

        void ErrorDataReceived(string data);
    }
}
