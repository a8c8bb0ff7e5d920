/*
 * Pairs a resource with display data and a path that is recomputed by calling getPath on every
 * read.
 */
using System;
using GMSCLibrary;

namespace SolbeTec.Resources
{
     public sealed record DocumentLink(ResourceBase Resource, Func<string> getPath, string Name, string NameArguments = null, bool IsDocumentVisualized = false, string IconPath = null)
     {
         public string Path =>
             getPath();
     }
}
