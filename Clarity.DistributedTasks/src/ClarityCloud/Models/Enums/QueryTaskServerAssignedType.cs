/*
 * Explicit values fix the numbers: 0 is any task server, 1 is my own.
 */
namespace Clarity.DistributedTasks.ClarityCloud.Models.Enums
{
    public enum QueryTaskServerAssignedType
    {
        ToAnyTaskServer = 0,
        ToMyTaskServer = 1
    }
}
