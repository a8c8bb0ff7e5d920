/*
 * Collects folder-and-item pairs during loading and applies them in one late pass, which adds each
 * item to its folder's references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.NoteTaking;

public class InwardLinker
{
    
    //
    // Linker data
    //
    public List<(ResourceBase folder, ResourceBase folder1)> DeferredFolderAssignments = new ();

    /// <summary>
    /// A pair is skipped when its item is the object being refreshed. Pass null when nothing is
    /// being refreshed, and every pair is applied.
    /// </summary>
    internal void ApplyInwardLinkActions(object? objectBeingRefreshedIfAny)
    {
        // This is as late as possible; it applies "get parent" transformations to the loaded data structure
        // e.g. folders
        try
        {
            // Assemble (or postpone) folders
            foreach (var deferredFolderAssignment in DeferredFolderAssignments)
            {
                var (folder, createdItem) = deferredFolderAssignment;
                // One operand is typed object, so this compares by reference.
                var createdAndAssignedByRefresh = objectBeingRefreshedIfAny != null && createdItem == objectBeingRefreshedIfAny;
                
                if (!createdAndAssignedByRefresh)
                    folder.references.Add(createdItem);
            }
        }
        catch (Exception x)
        {
            // Additions made before the failure stay in place; the exception is traced and
            // rethrown.
            Trace.WriteLine("GMSC LINK PHASE II:  Exception occurred when applying inward-link actions.  State-changes may have been applied to pre-existing objects.  The pre-existing in-memory data may now be in an inconsistent state.");
            Trace.WriteLine(x);
            throw;
        }
    }
}
