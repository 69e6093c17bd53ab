/*
 * Sends recipe progress events for process modules PMA to PMD. The constructor subscribes twenty
 * event names with EV, five for each module. Each callback reads the wafer in slot 0 of the given
 * module and returns quietly if the slot is empty. Otherwise it picks that module's event name and
 * calls EV.Notify with a keyed payload of recipe, station, slot and lot. Depending on the method
 * and on where the wafer came from, the payload also carries port, step number and carrier. PortID
 * is added only when the wafer's origin station is a key in PortId.
 */
using System;
using System.Collections.Generic;
using SecsGem.Core.Application;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using MECF.Framework.Common.SubstrateTrackings;


namespace Venus_RT.Modules.PMs
{
    public class RecipeFACallback : IRecipeFACallback
    {
        /// <summary>
        /// Each name is passed twice to EventItem when subscribing, and the same string is later
        /// given to EV.Notify.
        /// </summary>
        private const string PMARecipeStart = "PMARecipeStart";
        private const string PMARecipeComplete = "PMARecipeComplete";
        private const string PMARecipeStepStart = "PMARecipeStepStart";
        private const string PMARecipeStepEnd = "PMARecipeStepEnd";
        private const string PMARecipeFailed = "PMARecipeFailed";

        private const string PMBRecipeStart = "PMBRecipeStart";
        private const string PMBRecipeComplete = "PMBRecipeComplete";
        private const string PMBRecipeStepStart = "PMBRecipeStepStart";
        private const string PMBRecipeStepEnd = "PMBRecipeStepEnd";
        private const string PMBRecipeFailed = "PMBRecipeFailed";

        private const string PMCRecipeStart = "PMCRecipeStart";
        private const string PMCRecipeComplete = "PMCRecipeComplete";
        private const string PMCRecipeStepStart = "PMCRecipeStepStart";
        private const string PMCRecipeStepEnd = "PMCRecipeStepEnd";
        private const string PMCRecipeFailed = "PMCRecipeFailed";

        private const string PMDRecipeStart = "PMDRecipeStart";
        private const string PMDRecipeComplete = "PMDRecipeComplete";
        private const string PMDRecipeStepStart = "PMDRecipeStepStart";
        private const string PMDRecipeStepEnd = "PMDRecipeStepEnd";
        private const string PMDRecipeFailed = "PMDRecipeFailed";

        /// <summary>
        /// Maps a module to its event name. Indexing with a module other than PMA to PMD throws
        /// KeyNotFoundException; the other four tables behave the same.
        /// </summary>
        private Dictionary<ModuleName, string> PMRecipeStart = new Dictionary<ModuleName, string>()
        {
            {ModuleName.PMA, PMARecipeStart},
            {ModuleName.PMB, PMBRecipeStart},
            {ModuleName.PMC, PMCRecipeStart},
            {ModuleName.PMD, PMDRecipeStart}
        };

        private Dictionary<ModuleName, string> PMRecipeComplete = new Dictionary<ModuleName, string>()
        {
            {ModuleName.PMA, PMARecipeComplete},
            {ModuleName.PMB, PMBRecipeComplete},
            {ModuleName.PMC, PMCRecipeComplete},
            {ModuleName.PMD, PMDRecipeComplete}
        };

        private Dictionary<ModuleName, string> PMRecipeStepStart = new Dictionary<ModuleName, string>()
        {
            {ModuleName.PMA, PMARecipeStepStart},
            {ModuleName.PMB, PMBRecipeStepStart},
            {ModuleName.PMC, PMCRecipeStepStart},
            {ModuleName.PMD, PMDRecipeStepStart}
        };

        private Dictionary<ModuleName, string> PMRecipeStepEnd = new Dictionary<ModuleName, string>()
        {
            {ModuleName.PMA, PMARecipeStepEnd},
            {ModuleName.PMB, PMBRecipeStepEnd},
            {ModuleName.PMC, PMCRecipeStepEnd},
            {ModuleName.PMD, PMDRecipeStepEnd}
        };

        private Dictionary<ModuleName, string> PMRecipeFailed = new Dictionary<ModuleName, string>()
        {
            {ModuleName.PMA, PMARecipeFailed},
            {ModuleName.PMB, PMBRecipeFailed},
            {ModuleName.PMC, PMCRecipeFailed},
            {ModuleName.PMD, PMDRecipeFailed}
        };

        /// <summary>
        /// Origin stations 1 and 2 map to PortID text; wafers from any other station get payloads
        /// without PortID.
        /// </summary>
        private Dictionary<int, string> PortId = new Dictionary<int, string>()
        {
            {1,"1"},
            {2,"2"},

        };

        /// <summary>
        /// Subscribes all five event kinds for each of the four modules, in one fixed order per
        /// module.
        /// </summary>
        public RecipeFACallback()
        {
            EV.Subscribe(new EventItem("Event", PMARecipeStart, PMARecipeStart));
            EV.Subscribe(new EventItem("Event", PMARecipeComplete, PMARecipeComplete));
            EV.Subscribe(new EventItem("Event", PMARecipeStepStart, PMARecipeStepStart));
            EV.Subscribe(new EventItem("Event", PMARecipeStepEnd, PMARecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PMARecipeFailed, PMARecipeFailed));

            EV.Subscribe(new EventItem("Event", PMBRecipeStart, PMBRecipeStart));
            EV.Subscribe(new EventItem("Event", PMBRecipeComplete, PMBRecipeComplete));
            EV.Subscribe(new EventItem("Event", PMBRecipeStepStart, PMBRecipeStepStart));
            EV.Subscribe(new EventItem("Event", PMBRecipeStepEnd, PMBRecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PMBRecipeFailed, PMBRecipeFailed));

            EV.Subscribe(new EventItem("Event", PMCRecipeStart, PMCRecipeStart));
            EV.Subscribe(new EventItem("Event", PMCRecipeComplete, PMCRecipeComplete));
            EV.Subscribe(new EventItem("Event", PMCRecipeStepStart, PMCRecipeStepStart));
            EV.Subscribe(new EventItem("Event", PMCRecipeStepEnd, PMCRecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PMCRecipeFailed, PMCRecipeFailed));

            EV.Subscribe(new EventItem("Event", PMDRecipeStart, PMDRecipeStart));
            EV.Subscribe(new EventItem("Event", PMDRecipeComplete, PMDRecipeComplete));
            EV.Subscribe(new EventItem("Event", PMDRecipeStepStart, PMDRecipeStepStart));
            EV.Subscribe(new EventItem("Event", PMDRecipeStepEnd, PMDRecipeStepEnd));
            EV.Subscribe(new EventItem("Event", PMDRecipeFailed, PMDRecipeFailed));
        }

        /// <summary>
        /// SlotID is sent 1-based, so an OriginSlot of 0 sends "1". CarrierID is sent in both
        /// branches, with null replaced by an empty string.
        /// </summary>
        public void RecipeComplete(string module, string recipeName)
        {
            // Only slot 0 of the module is read; if that slot is empty, no event is sent.
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(module), 0);

            if (w.IsEmpty)
            {
                return;
            }

            // The module string is converted a second time here to pick the event name from the
            // per-module table.
            ModuleName name = ModuleHelper.Converter(module);


            // The two branches build the same payload except for PortID; for example,
            // OriginStation 2 adds PortID "2".
            if (PortId.ContainsKey(w.OriginStation))
            {
                var eventName = PMRecipeComplete[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("PortID", PortId[w.OriginStation]);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
            else
            {
                var eventName = PMRecipeComplete[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
        }

        /// <summary>
        /// Same flow as RecipeComplete, but no CarrierID is added in either branch.
        /// </summary>
        public void RecipeFailed(string module, string recipeName)
        {
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(module), 0);
            if (w.IsEmpty)
            {
                return;
            }

            ModuleName name = ModuleHelper.Converter(module);

            // With a port origin the payload has five fields (RecipeID, StationName, PortID,
            // SlotID, LotID); otherwise it has four.
            if (PortId.ContainsKey(w.OriginStation))
            {
                var eventName = PMRecipeFailed[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("PortID", PortId[w.OriginStation]);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                EV.Notify(eventName, dic);
            }
            else
            {
                // The event name comes from PMRecipeFailed, so a module outside PMA to PMD throws
                // here before anything is sent.
                var eventName = PMRecipeFailed[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                EV.Notify(eventName, dic);
            }
        }

        /// <summary>
        /// Reports recipe start. When the origin is a known port, CarrierID is sent, empty if none is tracked.
        /// Otherwise it is left out.
        /// </summary>
        public void RecipeStart(string module, string recipeName)
        {
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(module), 0);
            if (w.IsEmpty)
            {
                return;
            }

            ModuleName name = ModuleHelper.Converter(module);

            // With a port origin the payload carries six fields including CarrierID; the other
            // branch carries four: RecipeID, StationName, SlotID and LotID.
            if (PortId.ContainsKey(w.OriginStation))
            {
                var eventName = PMRecipeStart[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("PortID", PortId[w.OriginStation]);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
            else
            {
                var eventName = PMRecipeStart[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                // SlotID is 1-based here as in every callback: OriginSlot 24 sends "25".
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                EV.Notify(eventName, dic);
            }

        }

        /// <summary>
        /// Step numbers arrive 0-based and are sent 1-based, so a stepNumber of 0 sends "1".
        /// CarrierID is sent in both branches.
        /// </summary>
        public void RecipeStepEnd(string module, string recipeName, int stepNumber)
        {
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(module), 0);
            if (w.IsEmpty)
            {
                return;
            }

            ModuleName name = ModuleHelper.Converter(module);

            if (PortId.ContainsKey(w.OriginStation))
            {
                var eventName = PMRecipeStepEnd[name];
                // This payload is typed string-to-object, unlike the other callbacks, though each
                // value added is a string.
                SerializableDictionary<string, object> dic = new SerializableDictionary<string, object>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                // RecipeStepNumber is added before PortID and SlotID; after it come the same port,
                // slot, lot and carrier fields as RecipeComplete.
                dic.Add("RecipeStepNumber", (stepNumber + 1).ToString());
                dic.Add("PortID", PortId[w.OriginStation]);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
            else
            {

                // Without a known port, only PortID is left out; step number and CarrierID are
                // still sent.
                var eventName = PMRecipeStepEnd[name];
                SerializableDictionary<string, object> dic = new SerializableDictionary<string, object>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("RecipeStepNumber", (stepNumber + 1).ToString());
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
        }

        /// <summary>
        /// Carries the same fields as RecipeStepEnd, but with a string-typed payload, and takes its
        /// event name from PMRecipeStepStart.
        /// </summary>
        public void RecipeStepStart(string module, string recipeName, int stepNumber)
        {
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(module), 0);
            if (w.IsEmpty)
            {
                return;
            }

            ModuleName name = ModuleHelper.Converter(module);

            if (PortId.ContainsKey(w.OriginStation))
            {
                var eventName = PMRecipeStepStart[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                // stepNumber 2 is sent as "3"; the caller's step index is always shifted up by
                // one.
                dic.Add("RecipeStepNumber", (stepNumber + 1).ToString());
                dic.Add("PortID", PortId[w.OriginStation]);
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID);
                EV.Notify(eventName, dic);
            }
            else
            {
                // The non-port branch keeps CarrierID, unlike the matching branch in RecipeStart.
                var eventName = PMRecipeStepStart[name];
                SerializableDictionary<string, string> dic = new SerializableDictionary<string, string>();
                dic.Add("RecipeID", recipeName);
                dic.Add("StationName", module);
                dic.Add("RecipeStepNumber", (stepNumber + 1).ToString());
                dic.Add("SlotID", (w.OriginSlot + 1).ToString());
                dic.Add("LotID", w.LotId);
                // A null OriginCarrierID becomes an empty string; otherwise its ToString text is
                // sent.
                dic.Add("CarrierID", w.OriginCarrierID == null ? "" : w.OriginCarrierID.ToString());
                EV.Notify(eventName, dic);
            }
        }
    }
}
