/*
 * Wraps a cloud reply whose payload, of any type, sits under Data.
 */
namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    public class PagedResponse<T>
    {
        public T Data { get; set; }
    }
}
