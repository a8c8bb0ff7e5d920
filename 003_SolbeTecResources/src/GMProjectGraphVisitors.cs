/*
 * Walks a project's object graph with DataMemberGraphVisitor to list the prefab projects it
 * depends on, and can print an indented dump of any graph for troubleshooting. The dependency walk
 * records each foreign project once, the first time one of its resources is reached. Only projects
 * that carry a package id and version are kept. The transitive flag decides whether the walk
 * continues into those foreign resources or stops at them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources
{
    public static class GMProjectGraphVisitors
    {
        public static ImmutableArray<LoadedPrefab> PrefabsDirectlyNeeded(this GMProject rootProject)
            => ProjectPrefabDependencyCalculator(rootProject, false);

        public static ImmutableArray<LoadedPrefab> PrefabsTransitivelyNeeded(this GMProject rootProject)
            => ProjectPrefabDependencyCalculator(rootProject, true);

        /// <summary>
        /// The list 'found' removes duplicate projects while keeping discovery order, so the result
        /// lists prefabs in the order they were first met.
        /// </summary>
        private static ImmutableArray<LoadedPrefab> ProjectPrefabDependencyCalculator(GMProject rootProject, bool transitive)
        {
            List<GMProject> found = new();
            List<LoadedPrefab> accumulator = new();
            DataMemberGraphVisitor.ForEachDataMember(
                rootProject,
                o =>
                {
                    if (o is ResourceBase rb)
                    {
                        GMProject project = rb.project;

                        // Resources of the root project are not prefab dependencies; they fall
                        // through to return true and the walk continues into them.
                        if (project != rootProject)
                        {
                            if (!found.Contains(project))
                            {
                                PackageIdAndVersion packageIdAndVersion = project.PackageIdAndVersion;
                                // A foreign project without a package id is never added to
                                // 'found', so it is checked again each time another of its
                                // resources is reached.
                                if (packageIdAndVersion != null)
                                {
                                    found.Add(project);
                                    accumulator.Add(new LoadedPrefab(packageIdAndVersion, project));
                                }
                            }
                            // This is the direct versus transitive switch: false stops at each
                            // foreign resource, while true descends into it to find prefabs that
                            // the prefabs themselves use.
                            return transitive;
                        }
                    }
                    return true;
                },
                x => x.GetType().IsAssignableTo(typeof(ResourceBase)),
                null);

            return accumulator.ToImmutableArray();
        }

        // This shouldn't exist in release code, only used for troubleshooting purposes.
        // Output is a variation on:  https://en.wikipedia.org/wiki/Dump_(program)
        public static void Report(object rootObj, Action<string> writeLine)
        {
            // Not very efficient, but actually it's a drop in the bucket compared to the work performed by the Graph Visitor
            Dictionary<int, string> indentationDict = new();
            // Indentation strings are cached per depth, with four spaces per level; depth 2 gives
            // eight spaces.
            string GetIndentation(int level)
            {
                if (indentationDict.TryGetValue(level, out var str))
                {
                    return str;
                }
                else
                {
                    string i = new string(' ', level * 4);
                    indentationDict[level] = i;
                    return i;
                }
            }

            // Every object is visited, and each one prints as a line of depth-based indentation,
            // its type name and its hash code, such as "    - GMRoom  #<hash>" at depth 1.
            DataMemberGraphVisitor.ForEachDataMember(
                rootObj,
                objectVisitationFilter: _ => true,
                memberFilter: x => x.GetType().IsAssignableTo(typeof(ResourceBase)),
                itemCB: (depth, o) => writeLine($"{GetIndentation(depth)}- {o.GetType().Name}  #{o.GetHashCode()}")
            );
        }
    }
}
