/*
 * Applies settings that depend on both sides of a sync pair. The constructor does all the work at
 * once: it mutates the two providers passed in and keeps them for later retrieval. A network side
 * lends its base folder as the override directory of the other side, and identity mappings keyed
 * by Source and Dest are pushed to side one and side two. Side one is always treated as Source and
 * side two as Dest.
 */
using System;
using System.Collections.Generic;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class CrossProviderDemands
    {
        Action<string, bool> addToLog;
        SyncOptions syncOptions;
        ISyncProvider sp1, sp2;
        Dictionary<ProviderLocation, ProviderIdentifierMapping> providerIdentityMapping;
        /// <summary>
        /// Creating the object is enough to change both providers; there is no separate step to
        /// apply the demands.
        /// </summary>
        public CrossProviderDemands(ISyncProvider sp1, ISyncProvider sp2, Dictionary<ProviderLocation, ProviderIdentifierMapping> providerIdentityMapping, SyncOptions _syncOptions, Action<string, bool> addToLog)
        {
            this.sp1 = sp1;
            this.sp2 = sp2;
            this.providerIdentityMapping = providerIdentityMapping;
            this.addToLog = addToLog;
            this.syncOptions = _syncOptions;
            determineDemands();
        }
        public ISyncProvider GetSp1()
        {
            return sp1;
        }
        public ISyncProvider GetSp2()
        {
            return sp2;
        }

        private void determineDemands()
        {
            // Directory overrides are applied before identity mappings.
            determineDirectoryOverride();
            getIdentifierMapping();
        }

        void determineDirectoryOverride()
        {
            // Both checks can fire: if both sides are network locations, each gets the other's
            // base folder as its override directory.
            if (sp2.LocationType == FileSyncLocationConsts.LocationType.Network)
            {
                addToLog?.Invoke("Overriding side two directory for network location " + sp2.BaseFolder, false);
                // The second argument is the inverse of CreateFolders, so with CreateFolders false
                // it is passed true.
                sp1.SetOverrideDirectory(sp2.BaseFolder, !syncOptions.CreateFolders);
            }

            if (sp1.LocationType == FileSyncLocationConsts.LocationType.Network)
            {
                addToLog?.Invoke("Overriding side one directory for network location " + sp1.BaseFolder, false);
                sp2.SetOverrideDirectory(sp1.BaseFolder, !syncOptions.CreateFolders);
            }
        }

        void getIdentifierMapping()
        {
            // A null mapping dictionary leaves both providers with their own identity settings.
            if (providerIdentityMapping == null)
                return;

            if (providerIdentityMapping.TryGetValue(ProviderLocation.Source, out var map1))
            {
                // Only uncommon mapping types are logged, but the mapping is set either way.
                if (map1.IsUncommonType)
                    addToLog?.Invoke($"Overriding side one identity to {map1}", false);
                sp1.SetIdentityMapping(map1);
            }

            // A missing Dest entry leaves side two unchanged even when side one got a mapping.
            if (providerIdentityMapping.TryGetValue(ProviderLocation.Dest, out var map2))
            {
                if (map2.IsUncommonType)
                    addToLog?.Invoke($"Overriding side two identity to {map2}", false);
                sp2.SetIdentityMapping(map2);
            }
        }
    }
}
