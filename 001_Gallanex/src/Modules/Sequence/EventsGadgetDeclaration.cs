/*
 * Declares the fixed set of event kinds the sequence editor offers, and builds names for the
 * script functions that handle them. Seven static EventGadget instances each pair an event type
 * value with a display name and an icon path. They are collected in order into the public
 * EventGadgets list. EventFunctionStubTemplate joins a sequence name and an event name into a
 * function name. It adds a growing numeric suffix until the project's code language finds no
 * function with that name, then wraps the name in an empty function body.
 */
using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.Resources;
using SolbeTec.Support;
using Microsoft.Win32;

namespace Gallanex.Modules.Sequence
{
    class EventsGadgetDeclaration
    {
        /// <summary>
        /// The event type enum is cast to int, so each gadget stores a plain number in m_event.
        /// </summary>
        static EventGadget m_create = new EventGadget((int)EventSequence.Event.type.Create, 
                                            "Event_Create",
                                            "ResourceIcons\\EventIcons\\icon_event_other.png");

        static EventGadget m_destroy = new EventGadget((int)EventSequence.Event.type.Destroy,
                                            "Event_Destroy",
                                            "ResourceIcons\\EventIcons\\icon_event_destroy.png");                   

        static EventGadget m_cleanUp = new EventGadget((int)EventSequence.Event.type.CleanUp,
                                            "Event_CleanUp",
                                            "ResourceIcons\\EventIcons\\icon_event_cleanup.png");

        static EventGadget m_step = new EventGadget((int)EventSequence.Event.type.Step,
                                            "Event_Step",
                                            "ResourceIcons\\EventIcons\\icon_event_step.png");

        /// <summary>
        /// Begin step and end step reuse the step icon. Only their event value and display name
        /// differ.
        /// </summary>
        static EventGadget m_beginStep = new EventGadget((int)EventSequence.Event.type.Begin_Step,
                                            "Event_StepBegin",
                                            "ResourceIcons\\EventIcons\\icon_event_step.png");                    

        static EventGadget m_endStep = new EventGadget((int)EventSequence.Event.type.End_Step,
                                            "Event_StepEnd",
                                            "ResourceIcons\\EventIcons\\icon_event_step.png");

        static EventGadget m_asyncEvent = new EventGadget((int)EventSequence.Event.type.AsyncEvent,
                                            "Event_Async_Event",
                                            "ResourceIcons\\EventIcons\\icon_event_asynchronous.png");

        /// <summary>
        /// Static initialisers run in textual order, so the seven fields above already exist when
        /// this list is filled. Moving the list above them would fill it with nulls.
        /// </summary>
        public static List<EventGadget> EventGadgets = new List<EventGadget>
                                                    {
                                                        m_create,
                                                        m_destroy,
                                                        m_cleanUp,
                                                        m_step,
                                                        m_beginStep,
                                                        m_endStep,
                                                        m_asyncEvent
                                                    };

        public class EventGadget
        {
            public int m_event { get; private set; } = -1;
            public string m_displayName { get; private set; } = "";
            public string m_function { get; private set; } = "";
            public string m_icon { get; private set; } = "";

            public EventGadget(int _name, string _displayName, string _icon)
            {
                m_event = _name;
                m_displayName = _displayName;
                m_icon = _icon;
            }
        }

        public class EventFunctionStubTemplate
        {
            public string EventName { get; private set; } = "";
            public string SequenceName { get; private set; } = "";

            public EventFunctionStubTemplate(string _eventName, string _sequenceName)
            {
                this.EventName = _eventName;
                this.SequenceName = _sequenceName;
            }

            /// <summary>
            /// For example, sequence "seq" and event "Step" with no existing clash give "function
            /// seq_Step()" followed by braces around a blank line. Lines are joined with
            /// Environment.NewLine.
            /// </summary>
            public string GetFunctionStub()
            {
                string output = "function " + GetFunctionName() + "()" + Environment.NewLine + 
                                "{" + Environment.NewLine + Environment.NewLine +
                                "}";

                return output;
            }

            public string GetFunctionName()
            {
                string functionName = SequenceName + "_" + EventName;
                string scriptName = functionName;
                int index = 0;
                // The extension chooses which language definition is searched: js when the current
                // project is flagged isEcma, otherwise gml.
                string loadExtension = "file." + (ProjectManager.Current.isEcma ? "js" : "gml");
                // For example, if seq_Step exists, the loop tries seq_Step_1, then seq_Step_2 if
                // that is also taken, and so on.
                while (FendaRen.CodeEditor.Config.GetCodeLanguageDef(loadExtension).FindMatchingFunctions(scriptName, true).Count > 0)
                {
                    // The candidate is rebuilt from the base name on each pass, so suffixes
                    // replace each other instead of piling up: seq_Step_2, not seq_Step_1_2.
                    scriptName = functionName;
                    scriptName += "_";
                    scriptName += ++index;
                }
                // If nothing matches the base name, it is returned with no suffix.
                return scriptName;
            }
        }
    }
}
