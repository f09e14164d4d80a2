/*
 * Bundles an ISecurityManager with a flag saying whether a security-context user is required. Both
 * are set once in the constructor and exposed read-only, with no other logic.
 */
using Clarity.DistributedTasks.Interfaces;

namespace ClarityTaskService
{
    class SecurityContextDetails
    {
        ISecurityManager _sm;
        bool _requiresSecContextUser = false;

        public bool RequiresSecurityContextuser
        {
            get { return _requiresSecContextUser; }
        }

        public ISecurityManager SecurityManager
        {
            get { return _sm; }
        }

        public SecurityContextDetails(ISecurityManager sm, bool requiresSecContextUser)
        {
            _sm = sm;
            _requiresSecContextUser = requiresSecContextUser;
        }
    }
}
