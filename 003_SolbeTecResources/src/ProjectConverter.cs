using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    public class ProjectConverter : ConverterBase
    {
        /// <summary>
        /// Always builds a GMProject and ignores _existing; it publishes the project as
        /// ProjectInfo.Loading before population so that code running during deserialisation can
        /// reach it.
        /// </summary>
        public override IJSONSerialise CreateObject(JObject _object, Type _objectType, object _existing, JsonSerializer _serializer)
        {
            GMProject project                   = new GMProject();
            ProjectInfo.Loading                 = project;
            project.loadedVersion               = GetVersionFromObject(_object);
            var prev                            = _serializer.Context;
            _serializer.Context                 = new StreamingContext(StreamingContextStates.Other, project);
            Dictionary<string,int> pathOrders   = new Dictionary<string, int>();

            if(project.loadedVersion == project.resourceVersion)
            {
                try
                {
                    _serializer.Populate(_object.CreateReader(), project);
                }
                catch(Exception e)
                {
                    Debugger.Break();
                    Console.WriteLine("Deserialisation error: " + e.Message);
                    _serializer.Context = prev;
                    throw;
                }
            }
            else
            {
                if (project.loadedVersion > project.resourceVersion)
                {
                    // A newer project is still loaded, but it is flagged read-only and still
                    // passed through Upgrade.
                    MessageIO.ShowInfo("Project version is newer than supported version in CoreResources, marking as read-only as we can't safely support this: " + project.loadedVersion.ToString() + " > " + project.resourceVersion.ToString());
                    project.isReadOnly      = true;
                }

                // Upgrade
                var sModified = project.Upgrade(JsonConvert.SerializeObject(_object, JSONSerialiseInfo.DefaultSettings));

                JsonTextReader tr           = new JsonTextReader(new StringReader(sModified));
                _serializer.Populate(tr, project);
                tr.Close();

                // Project json might have been upgraded, need to update the object since assets rely on _object instance intgrity
                _object                     = JObject.Parse(sModified);
            }
            // Resources are read from the upgraded JSON when an upgrade happened, because _object
            // was replaced just above.
            var resources                       = _object["resources"].ToList();

            // We can't be sure resources will be de-serialised in order before a particular asset
            // So we gather the paths and build them in the correct fashion

            // This also avoids any resource upgrade jsons from being deserialised
            foreach (var res in resources)
            {
                var pathTkn                 = res["id"];
                var resOrder                = res["order"];
                string path                 = pathTkn["path"]?.ToString();
                if(!string.IsNullOrWhiteSpace(path))
                {
                    // A missing "order" counts as 0; a duplicate path keeps the last order seen.
                    int order               = (null != resOrder) ? resOrder.Value<int>() : 0;
                    pathOrders[path]        = order;
                }
            }

            // These sections are removed after population; the resources are loaded later from
            // ResourcePathsToLoad rather than from this token.
            _object.Remove("resources");
            _object.Remove("Options");
            _object.Remove("options");

            var libEmitters = _object["LibraryEmitters"]?.ToList();
            if(null != libEmitters)
            {
                foreach (var emitter in libEmitters)
                {
                    string path     = emitter["path"]?.ToString();
                    if(!string.IsNullOrWhiteSpace(path))
                    {
                        // We don't need to know the saved order of Library Emitters as they are just saved as Path YYPs
                        // There's no resource hierarchy to de-serialise from.
                        pathOrders[path] = 0;
                    }
                }
                _object.Remove("LibraryEmitters");
            }

            // Only the local copy of the token list is cleared; the tokens were already removed
            // from _object.
            resources.Clear();

            // Delete null loaded texture groups, they serve no purpose and some GM projects appear to get them stuck in the list!
            foreach (var g in project.TextureGroups.ToList())
            {
                if (null == g)
                {
                    project.TextureGroups.Remove(g);
                }
            }
            foreach (var g in project.AudioGroups.ToList() )
            {
                if(null == g)
                {
                    project.AudioGroups.Remove(g);
                }
            }

            // This runs after the null groups are pruned; resource paths are queued here for a
            // later load pass.
            project.ResourcePathsToLoad.AddRange(pathOrders);

            // Every project needs at least a "Default" texture page.
            if (0 == project.TextureGroups.Count)
            {
                GMTextureGroup grp      = new GMTextureGroup();
                grp.name                = GMTextureGroup.DefaultGroupName;
                project.TextureGroups.Add(grp);
                // The project back-reference is set after the group is added; SetDirty marks the
                // project so the added default group is saved.
                grp.project             = project;
                project.SetDirty();
            }
            if (0 == project.AudioGroups.Count)
            {
                GMAudioGroup grp        = new GMAudioGroup();
                grp.name                = GMAudioGroup.DefaultGroupName;
                project.AudioGroups.Add(grp);
                grp.project             = project;
                project.SetDirty();
            }

            _serializer.Context         = prev;
            return project;
        }
    }
}
