/*
 * Builds the compiler's timeline from a project timeline: one entry per project moment, in the
 * project's order, each holding an event whose code is read from a moment_N.gml file beside the
 * timeline's .yy file when that file exists.
 */
using System.Collections.Generic;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>One moment of a timeline: its step and the event run then.</summary>
    public sealed class GMTimeLineMoment
    {
        public int Moment { get; set; }
        public GMEvent Event { get; set; }
    }

    /// <summary>A timeline: its moments in order.</summary>
    public sealed class GMTimeLine : GMResource
    {
        public string SourceFileName { get; set; }
        public List<GMTimeLineMoment> Entries { get; private set; } = new List<GMTimeLineMoment>();

        public GMTimeLine(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            GMTimeline timeline = _id.resource as GMTimeline;
            Name = timeline.name;
            SourceFileName = System.IO.Path.Combine(_a.ProjectDir, "timelines", Name, Name + ".yy");
            foreach (GMMoment m in timeline.momentList)
            {
                GMEvent ev = new GMEvent(_a, SourceFileName, m.evnt);
                // The file name uses the step number, so moment 30 reads moment_30.gml from the
                // timeline's folder. Without that file the moment is still added, with the event
                // as built from the project.
                string codeFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SourceFileName), "moment_" + m.moment + ".gml");
                if (System.IO.File.Exists(codeFile))
                {
                    ev.Actions[0].Code = System.IO.File.ReadAllText(codeFile);
                    ev.Actions[0].Args.Add(ev.Actions[0].Code);
                }
                Entries.Add(new GMTimeLineMoment { Moment = m.moment, Event = ev });
            }
        }
    }
}
