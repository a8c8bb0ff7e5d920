/*
 * Walks a parsed resource tree depth-first and collects every dollar-versioned record whose name
 * equals the requested one, in visit order. It first requires the root record itself to be
 * dollar-versioned and throws otherwise, so old-format files are rejected rather than searched.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using GMSCJsonLibrary;
using GMSCJsonTree;

namespace SolbeTec.Resources.YYPSerialiser.Dynamic;

public static class NamedResourceFinder
{

    public static ImmutableList<GMRecord> FindAllNamed(GMNode fileTree, string nameToFind)
    {
        List<GMRecord> results = new();
        
        // Local recursive walker that appends matches to the shared results list and visits
        // records and arrays; any other node kind is a leaf and is ignored.
        void recurse(GMNode node)
        {
            switch (node)
            {
                case GMRecord retRecord:
                    {
                        if(GMSCJsonLibrary.GMNodePatternMatching.IsDollarVersioned(retRecord))
                        {
                            if (GMNodePatternMatching.GetName(retRecord, out string name))
                            {
                                // Names are compared with exact ordinal string equality, so case
                                // differences do not match.
                                if (name == nameToFind)
                                {
                                    results.Add(retRecord);
                                }
                            }
                        }

                        // Children are visited even after a match, so matching records nested
                        // inside a matching record are also returned.
                        foreach (var field in retRecord)
                        {
                            recurse(field.Node);
                        }
                        break;
                    }

                case GMArray retArray:
                    {
                        foreach (var child in retArray)
                        {
                            recurse(child);
                        }

                        break;
                    }
            }
        }

        // Only the root record is checked for versioning; nested records that are not
        // dollar-versioned are still walked but never returned.
        if (!GMSCJsonLibrary.GMNodePatternMatching.IsDollarVersioned(fileTree.Record))
        {
            throw new Exception("Not a new format resource file");
        }

        recurse(fileTree);

        return results.ToImmutableList();

    }
}
