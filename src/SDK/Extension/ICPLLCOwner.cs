namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The owner of an extension's lists, handed in by the program that loads the extension.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
