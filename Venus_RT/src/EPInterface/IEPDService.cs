/*
 * Lists what the endpoint-detection service can be asked: service-wide control through heartbeat,
 * online state and named options, then recipe and step control per detection channel, then queries
 * of channel names, models, waveforms, data, state and recorded times.
 */
using System;
using System.Collections.Generic;

namespace EPInterface
{
    /// <summary>
    /// The operations of the endpoint-detection service, as EPDServiceClient calls them.
    /// </summary>
    public interface IEPDService
    {
        void SetModel(int channel, string name, string model);
        int Heartbeat(int counter);
        void Online();
        void Offline();
        bool IsOnline();
        void SetOption(string name, string value);
        string GetOption(string name);

        void RecipeStart(int channel, string name);
        void RecipeStop(int channel);
        /// <summary>
        /// A step starts either by model name or, through StartByConfig, with a full EPDConfig;
        /// both carry the step index idx.
        /// </summary>
        void Start(int channel, int idx, string name, string model);
        void StartByConfig(int channel, int idx, string name, Datas.EPDConfig config);
        void Stop(int channel);
        void Pause(int channel);
        void Resume(int channel);

        int QueryChannels();
        List<string> QueryChannelNames();
        string QueryChannelName(int channel);
        Tuple<string, string> QueryModel(int channel);
        double[] QueryWave(int channel);
        Data.CRawDataItem QueryData(int channel);
        Data.EPDState QueryState(int channel);
        bool QueryRecordState(int channel);
        long QueryRecipeTime(int channel);
        List<long> QueryStepTime(int channel);
        /// <summary>
        /// Names of the stored configs; QueryConfig returns one of them by name as a string.
        /// </summary>
        List<string> QueryConfigList();
        string QueryConfig(string name);
    }
}
