/*
 * Gathers, for each modified class, the object IDs inserted, updated and deleted during the
 * current edit session of a geodatabase workspace. GetDataChanges reads the session's data changes
 * and walks each modified class name. It merges that class's IDs into a FeatureClassChanges entry
 * kept in ChangedClasses, which lasts across calls, so later calls add to earlier results. Within
 * a class, inserts are read first, then updates, then deletes, so later kinds are checked against
 * earlier ones. NumAffectedFeatures and HasEdits summarize the stored sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    internal class DataChanges
    {
        internal class FeatureClassChanges
        {
            internal string ClassName;
            /// <summary>
            /// Each dictionary maps an object ID to itself and serves as a set, so an ID is counted
            /// at most once per kind.
            /// </summary>
            internal Dictionary<int, int> InsertedIds;
            internal Dictionary<int, int> DeletedIds;
            internal Dictionary<int, int> UpdatedIds;
            public FeatureClassChanges(string className)
            {
                ClassName = className;
                InsertedIds = new Dictionary<int, int>();
                DeletedIds = new Dictionary<int, int>();
                UpdatedIds = new Dictionary<int, int>();
            }
        }

        /// <summary>
        /// Stays null until the first GetDataChanges call, after which entries are kept and merged
        /// on every later call.
        /// </summary>
        internal List<FeatureClassChanges> ChangedClasses;

        internal int NumAffectedFeatures
        {
            get
            {
                if (ChangedClasses != null)
                {
                    // Adds the three set sizes of every class; for example, 2 inserts, 1 update
                    // and 3 deletes in one class give 6.
                    return ChangedClasses.Sum(cc => cc.InsertedIds.Count + cc.UpdatedIds.Count + cc.DeletedIds.Count);
                }
                return 0;
            }
        }

        internal bool HasEdits
        {
            get
            {
                return NumAffectedFeatures > 0;
            }
        }

        /// <summary>
        /// The workspace is expected to implement IWorkspaceEdit2; otherwise the cast gives null
        /// and the call below throws.
        /// </summary>
        internal void GetDataChanges(IWorkspace workspace, IApplication app)
        {
            try
            {
                if (ChangedClasses == null)
                {
                    ChangedClasses = new List<FeatureClassChanges>();
                }

                //Changed layers are determined via the geodatabase IDataChangesEx interface
                IDataChangesEx dataChanges = (workspace as IWorkspaceEdit2).get_EditDataChanges(esriEditDataChangesType.esriEditDataChangesWithinSession);
                var dataChangesClasses = dataChanges.ModifiedClasses;
                string changedClass;
                // Class names are read until Next returns null or an empty string.
                while (!string.IsNullOrEmpty(changedClass = dataChangesClasses.Next()))
                {
                    FeatureClassChanges cc = ChangedClasses.FirstOrDefault(changes => changes.ClassName == changedClass);
                    if (cc == null)
                    {
                        cc = new FeatureClassChanges(changedClass);
                    }
                    else
                    {
                        // The entry is taken out here and added back at the end, so each class
                        // name appears once, now at the end of the list.
                        ChangedClasses.Remove(cc);
                    }

                    IFIDSet insertedIds = dataChanges.get_ChangedIDs(changedClass, esriDifferenceType.esriDifferenceTypeInsert);
                    insertedIds.Reset();
                    // Each loop below treats -1 from Next as the end of the ID set.
                    int changedId = -1;
                    insertedIds.Next(out changedId);
                    while (!changedId.Equals(-1))
                    {
                        if (!cc.InsertedIds.ContainsKey(changedId))
                        {
                            cc.InsertedIds.Add(changedId, changedId);
                        }
                        insertedIds.Next(out changedId);
                    }

                    IFIDSet updatedIds = dataChanges.get_ChangedIDs(changedClass, esriDifferenceType.esriDifferenceTypeUpdateNoChange);
                    updatedIds.Reset();
                    updatedIds.Next(out changedId);
                    while (!changedId.Equals(-1))
                    {
                        // An ID already recorded as inserted stays only in InsertedIds, because
                        // the feature is still new to the class.
                        if (!cc.UpdatedIds.ContainsKey(changedId) && !cc.InsertedIds.ContainsKey(changedId))
                        {
                            cc.UpdatedIds.Add(changedId, changedId);
                        }
                        updatedIds.Next(out changedId);
                    }

                    IFIDSet deletedIds = dataChanges.get_ChangedIDs(changedClass, esriDifferenceType.esriDifferenceTypeDeleteNoChange);
                    deletedIds.Reset();
                    deletedIds.Next(out changedId);
                    while (!changedId.Equals(-1))
                    {
                        // Deleting an ID inserted in the same session cancels it out; for example,
                        // inserting 5 and then deleting 5 leaves 5 in no set at all.
                        if (cc.InsertedIds.ContainsKey(changedId))
                        {
                            cc.InsertedIds.Remove(changedId);
                        }
                        else
                        {
                            if (!cc.DeletedIds.ContainsKey(changedId))
                            {
                                cc.DeletedIds.Add(changedId, changedId);
                            }
                            // A deleted feature stops counting as updated, so each ID falls under
                            // one kind only.
                            if (cc.UpdatedIds.ContainsKey(changedId))
                            {
                                cc.UpdatedIds.Remove(changedId);
                            }
                        }
                        deletedIds.Next(out changedId);
                    }
                    ChangedClasses.Add(cc);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
