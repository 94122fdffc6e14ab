namespace CommonToolkit.Core.Strings
{
    /// <summary>
    /// The string resources of the toolkit, kept in Resources.resx beside this file.
    /// </summary>
    internal class Resources
    {
    }
}
