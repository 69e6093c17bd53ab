/*
 * Client-side proxy for the EPD service that also implements the service interface, so it can
 * stand wherever an IEPDService is expected. Each method wraps the matching service operation in a
 * lambda passed to the base wrapper's Invoke. Query methods capture a local result that the lambda
 * assigns. The local's starting value is what the caller receives whenever the lambda never
 * reaches its assignment, so each default matters: zero, false, empty string, empty list, null or
 * UnSampling.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.WCF;
using EPInterface;

namespace EPInterface
{
    public class EPDServiceClient : ServiceClientWrapper<IEPDService>, IEPDService
    {
        /// <summary>
        /// Passes the base wrapper the two names it uses to set up this client's connection.
        /// </summary>
        public EPDServiceClient()
            : base("Client_IEPDService", "EPDService")
        { }
        public void SetModel(int channel, string name, string model)
        {
            Invoke(svc => svc.SetModel(channel, name, model));
        }

        /// <summary>
        /// EPDDevice's monitor treats a reply equal to the sent counter as a live link. The 0
        /// default can never match, because that counter stays within 1 to 10000.
        /// </summary>
        public int Heartbeat(int counter)
        {
            int result = 0;
            Invoke(svc => result = svc.Heartbeat(counter));
            return result;
        }
        public void Online()
        {
            Invoke(svc => { svc.Online(); });
        }
        public void Offline()
        {
            Invoke(svc => { svc.Offline(); });
        }
        public bool IsOnline()
        {
            bool result = false;
            Invoke(svc => result = svc.IsOnline());
            return result;
        }
        public void SetOption(string name, string value)
        {
            Invoke(svc => { svc.SetOption(name, value); });
        }
        public string GetOption(string name)
        {
            // Returns string.Empty rather than null when no value is assigned.
            string result = string.Empty;
            Invoke(svc => result = svc.GetOption(name));
            return result;
        }

        public void RecipeStart(int channel, string name)
        {
            Invoke(svc => { svc.RecipeStart(channel, name); });
        }
        public void RecipeStop(int channel)
        {
            Invoke(svc => { svc.RecipeStop(channel); });
        }
        /// <summary>
        /// Starts a channel step from a named model, while StartByConfig sends the whole parameter
        /// set instead.
        /// </summary>
        public void Start(int channel, int idx, string name, string model)
        {
            Invoke(svc => { svc.Start(channel, idx, name, model); });
        }
        /// <summary>
        /// This is the form EPDDevice uses, after building the EPDConfig from a recipe step string.
        /// </summary>
        public void StartByConfig(int channel, int idx, string name, Datas.EPDConfig config)
        {
            Invoke(svc => { svc.StartByConfig(channel, idx, name, config); });
        }

        public void Stop(int channel)
        {
            Invoke(svc => { svc.Stop(channel); });
        }
        public void Pause(int channel)
        {
            Invoke(svc => { svc.Pause(channel); });
        }
        public void Resume(int channel)
        {
            Invoke(svc => { svc.Resume(channel); });
        }

        public int QueryChannels()
        {
            int result = 0;
            Invoke(svc => result = svc.QueryChannels());
            return result;
        }
        public List<string> QueryChannelNames()
        {
            // The fallback is an empty list; a list returned by the service replaces it rather
            // than being added to it.
            List<string> result = new List<string>();
            Invoke(svc => result = svc.QueryChannelNames());
            return result;
        }
        public string QueryChannelName(int channel)
        {
            // Falls back to an empty string, like GetOption.
            string result = "";
            Invoke(svc => result = svc.QueryChannelName(channel));
            return result;
        }
        public Tuple<string, string> QueryModel(int channel)
        {
            // There is no empty fallback here: null reaches the caller when nothing is assigned,
            // as in QueryWave and QueryData, so callers must check for it.
            Tuple<string, string> result = null;
            Invoke(svc => result = svc.QueryModel(channel));
            return result;
        }
        public double[] QueryWave(int channel)
        {
            double[] result = null;
            Invoke(svc => result = svc.QueryWave(channel));
            return result;
        }
        public Data.CRawDataItem QueryData(int channel)
        {
            Data.CRawDataItem result = null;
            Invoke(svc => result = svc.QueryData(channel));
            return result;
        }

        public Data.EPDState QueryState(int channel)
        {
            // UnSampling is the fallback state, and EPDDevice writes this state's text into its
            // channel status.
            Data.EPDState result = Data.EPDState.UnSampling;
            Invoke(svc => result = svc.QueryState(channel));
            return result;
        }
        public bool QueryRecordState(int channel)
        {
            bool result = false;
            Invoke(svc => result = svc.QueryRecordState(channel));
            return result;
        }
        public long QueryRecipeTime(int channel)
        {
            long result = 0;
            Invoke(svc => result = svc.QueryRecipeTime(channel));
            return result;
        }
        public List<long> QueryStepTime(int channel)
        {
            // Uses the same empty-list fallback as QueryChannelNames.
            List<long> result = new List<long>();
            Invoke(svc => result = svc.QueryStepTime(channel));
            return result;
        }

        public List<string> QueryConfigList()
        {
            List<string> result = new List<string>();
            Invoke(svc => result = svc.QueryConfigList());
            return result;
        }

        public string QueryConfig(string name)
        {
            string result = string.Empty;
            Invoke(svc => result = svc.QueryConfig(name));
            return result;
        }
    }
}
