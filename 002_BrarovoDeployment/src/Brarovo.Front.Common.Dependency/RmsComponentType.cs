namespace Brarovo.Front.Common.Dependency
{
    /// <summary>
    /// The product's component that runs the code, such as the one that starts an update.
    /// </summary>
    public enum RmsComponentType
    {
        Unknown,
        Agent,
        Front,
        Office
    }
}
