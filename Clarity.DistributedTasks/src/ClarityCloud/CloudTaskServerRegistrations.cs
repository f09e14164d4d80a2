/*
 * Wraps a list of cloud server registrations and finds the single registration for a machine and
 * processing type. The lookup converts the processing type into the cloud server type first, then
 * matches machine names without regard to case.
 */
using System;
using System.Collections.Generic;
using Clarity.DistributedTasks.ClarityCloud.Models;

namespace Clarity.DistributedTasks.ClarityCloud;

internal class CloudTaskServerRegistrations
{
    public CloudTaskServerRegistrations(IEnumerable<CloudTaskServerRegistration> collection)
    {
        // The as cast keeps the reference only when the argument is already a List; any other
        // sequence leaves this property null.
        CloudTaskServerRegistrationsList = collection as List<CloudTaskServerRegistration>;
    }

    internal List<CloudTaskServerRegistration>? CloudTaskServerRegistrationsList { get; set; }

    internal CloudTaskServerRegistration? FindOneOrFail(string serverMachine, TaskManagerConsts.TaskServerProcessingTypes taskServerType)
    {
        var serverType = CloudTaskManager.GetCloudServerType(taskServerType);
        var record = CloudTaskServerRegistrationsList.FindAll(x => x.serverName.Equals(serverMachine, StringComparison.OrdinalIgnoreCase) && x.serverType == serverType);

        // No match is not an error here: callers get null.
        if (record.Count == 0)
        {
            return null;
        }

        // Two entries for the same name and type, such as "SRV01" and "srv01", throw rather than
        // pick one.
        if (record.Count > 1)
        {
            throw new ArgumentException($"Multiple servers found for {serverMachine} of type {serverType}");
        }

        return record[0];
    }
}
