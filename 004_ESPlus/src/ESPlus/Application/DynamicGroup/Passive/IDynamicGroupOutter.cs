namespace ESPlus.Application.DynamicGroup.Passive
{
    /// <summary>
    /// The client's dynamic-group calls, reached through IRapidPassiveEngine.DynamicGroupOutter.
    /// No code in the tree calls a member of it through this interface.
    /// </summary>
    public interface IDynamicGroupOutter
    {
    }
}
