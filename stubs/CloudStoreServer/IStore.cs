// Stand-in for the cloud stores: one store's routes, answered from its folder.
namespace CloudStoreServer
{
    public interface IStore
    {
        /// <summary>The first path segment that names the store, and its folder under the data folder.</summary>
        string Name { get; }

        /// <summary>Answers one request; a route the store does not know answers 404.</summary>
        void Handle(StoreRequest request);
    }
}
