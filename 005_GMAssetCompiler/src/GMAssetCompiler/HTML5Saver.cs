using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GMAssetCompiler
{
    /// <summary>
    /// Names the HTML5 (JavaScript) output and the code entries use, and the game description
    /// written ahead of the JavaScript VM2JS makes of the code.
    /// </summary>
    internal static class HTML5Saver
    {
        private static readonly string[] EventNames =
        {
            "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw",
            "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate",
        };

        /// <summary>A resource name as it may appear in a code name: letters, digits and '_'.</summary>
        public static string CleanCodeName(string name)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char ch in name ?? "")
                builder.Append((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' ? ch : '_');
            return builder.ToString();
        }

        public static string EventName(int eventType)
        {
            return eventType >= 0 && eventType < EventNames.Length ? EventNames[eventType] : "Event" + eventType;
        }

        /// <summary>The code-name part of an object event: "Step_2", "Alarm_0"...</summary>
        public static string GetEventNumberStringPadded(int eventType, int eventNumber)
        {
            return EventName(eventType) + "_" + eventNumber;
        }

        public static string GetEventIniCodeName(int eventType, int eventNumber) => GetEventNumberStringPadded(eventType, eventNumber);

        /// <summary>
        /// Writes the game's description as a JavaScript object: its name, the scripts with
        /// their code entry, the objects with their events and the rooms with their instances.
        /// </summary>
        public static void WriteGameDescription(GMAssets assets, TextWriter writer)
        {
            writer.WriteLine("var JSON_game = {");
            writer.WriteLine("    Name: \"{0}\",", JsString(Program.GameName));
            writer.WriteLine("    Scripts: [");
            foreach (KeyValuePair<string, GMScript> script in assets.Scripts)
                writer.WriteLine("        {{ pName: \"{0}\", CodeIndex: {1} }},", JsString(script.Key), script.Value != null ? script.Value.CompiledIndex : -1);
            writer.WriteLine("    ],");
            writer.WriteLine("    Objects: [");
            foreach (KeyValuePair<string, GMObject> o in assets.Objects)
            {
                if (o.Value == null)
                {
                    writer.WriteLine("        null,");
                    continue;
                }
                writer.Write("        {{ pName: \"{0}\", Events: [", JsString(o.Key));
                for (int type = 0; type < o.Value.Events.Count; type++)
                {
                    foreach (SubTypeAndEvent ev in o.Value.Events[type])
                    {
                        if (ev.Event != null)
                            writer.Write(" {{ Type: {0}, Number: {1}, CodeIndex: {2} }},", type, ev.SubType, ev.Event.CompiledIndex);
                    }
                }
                writer.WriteLine(" ] },");
            }
            writer.WriteLine("    ],");
            writer.WriteLine("    Rooms: [");
            foreach (KeyValuePair<string, GMRoom> room in assets.Rooms)
            {
                if (room.Value == null)
                    continue;
                writer.Write("        {{ pName: \"{0}\", CodeIndex: {1}, Instances: [", JsString(room.Key), room.Value.CompiledIndex);
                foreach (GMInstance instance in room.Value.Instances)
                    writer.Write(" {{ id: {0}, index: {1}, x: {2}, y: {3}, CodeIndex: {4} }},", instance.Id, instance.Index, instance.X, instance.Y, instance.CompiledIndex);
                writer.WriteLine(" ] },");
            }
            writer.WriteLine("    ],");
            writer.WriteLine("};");
        }

        private static string JsString(string text)
        {
            return (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
