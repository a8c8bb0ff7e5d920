/*
 * Reads a JSON file image into projects, each with a name, a project file and one flat list of
 * asset names. The tree comes from GMSCJsonReader, with pathToReportIfError passed along, and each
 * top-level array element is read as a record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GMSCJsonTree;
using GMSCJsonLibrary;

namespace SolbeTec.Resources.AssetsUsed
{
    public static class File
    {
        public static ListOfProjectsAndAssetsUsed Parse(byte[] fileImage, string? pathToReportIfError)
        {
            GMArray topLevelArray = GMSCJsonReader.ParseToDynamicTree(fileImage, pathToReportIfError).Array;

            List<ProjectAndAssetsUsed> projectData = new List<ProjectAndAssetsUsed>();
            
            foreach (GMNode root in topLevelArray)
            {
                var projectRecord = root.Record;
                string name = projectRecord.ValueOf("name").String.Value;
                string projectFile = projectRecord.ValueOf("project_file").String.Value;
                var assetsUsed = projectRecord.ValueOf("used_assets").Record;

                List<string> listOfAssets = new List<string>();

                // Field names of used_assets are dropped and the string arrays under its fields
                // are joined in field order, so {"sprites":["a"],"sounds":["b","c"]} gives a, b,
                // c.
                for (int i = 0; i < assetsUsed.Count; i++)
                {
                    var value = assetsUsed.FieldAtIndex(i).Value.Node.Array;

                    listOfAssets.AddRange(value.Select(element => element.String.Value));
                }
            
                //append to list of projects
                projectData.Add(new ProjectAndAssetsUsed(name, projectFile, listOfAssets.ToArray()));
            }
           
            return new ListOfProjectsAndAssetsUsed(projectData.ToArray());
        }
    }
}
