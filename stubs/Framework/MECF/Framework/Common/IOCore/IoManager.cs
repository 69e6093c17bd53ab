// Stand-in for the maker's framework: MECF.Framework.Common.IOCore.IoManager, the buffers and maps of all I/O providers.
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using Venus_Core;

namespace MECF.Framework.Common.IOCore
{
    /// <summary>
    /// Holds every provider's DI/DO/AI/AO buffers and the accessors mapped onto them, by provider
    /// and by full point name. Providers store what the device reports with SetBufferValue and
    /// collect the outputs to send with GetChangedOutputs.
    /// </summary>
    public class IoManager : IIoBuffer
    {
        private readonly Dictionary<string, Dictionary<int, bool[]>> _diBuffers = new Dictionary<string, Dictionary<int, bool[]>>();
        private readonly Dictionary<string, Dictionary<int, bool[]>> _doBuffers = new Dictionary<string, Dictionary<int, bool[]>>();
        private readonly Dictionary<string, Dictionary<int, short[]>> _aiBuffers = new Dictionary<string, Dictionary<int, short[]>>();
        private readonly Dictionary<string, Dictionary<int, short[]>> _aoBuffers = new Dictionary<string, Dictionary<int, short[]>>();

        // provider -> short point name (after the last dot) -> accessor
        private readonly Dictionary<string, Dictionary<string, object>> _points = new Dictionary<string, Dictionary<string, object>>();
        // provider -> full output name -> value last sent to or reported by the device
        private readonly Dictionary<string, Dictionary<string, object>> _outputState = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, List<DOAccessor>> _doLists = new Dictionary<string, List<DOAccessor>>();
        private readonly Dictionary<string, List<AOAccessor>> _aoLists = new Dictionary<string, List<AOAccessor>>();

        public Dictionary<string, DIAccessor> DiTable { get; } = new Dictionary<string, DIAccessor>();
        public Dictionary<string, DOAccessor> DoTable { get; } = new Dictionary<string, DOAccessor>();
        public Dictionary<string, AIAccessor> AiTable { get; } = new Dictionary<string, AIAccessor>();
        public Dictionary<string, AOAccessor> AoTable { get; } = new Dictionary<string, AOAccessor>();

        public ConfigType ConfigType { get; private set; }

        /// <summary>
        /// Called once the providers are loaded: publishes each mapped point through DATA as
        /// "IO.&lt;name&gt;" (bool for digital, float for analog points).
        /// </summary>
        public void Initialize(ConfigType configType)
        {
            ConfigType = configType;
            lock (this)
            {
                foreach (var acc in DiTable.Values)
                {
                    var a = acc;
                    DATA.Subscribe("IO." + a.Name, () => a.Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
                }
                foreach (var acc in DoTable.Values)
                {
                    var a = acc;
                    DATA.Subscribe("IO." + a.Name, () => a.Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
                }
                foreach (var acc in AiTable.Values)
                {
                    var a = acc;
                    DATA.Subscribe("IO." + a.Name, () => ReadFloat(a.Buffer, a.Index), SubscriptionAttribute.FLAG.IgnoreSaveDB);
                }
                foreach (var acc in AoTable.Values)
                {
                    var a = acc;
                    DATA.Subscribe("IO." + a.Name, () => ReadFloat(a.Buffer, a.Index), SubscriptionAttribute.FLAG.IgnoreSaveDB);
                }
            }
        }

        /// <summary>
        /// Digital buffers get one entry per point, analog buffers two words per point, since an
        /// analog point at Index n occupies words 2n and 2n + 1.
        /// </summary>
        public void SetBufferBlock(string provider, int doCount, int diCount, int aiCount, int aoCount)
        {
            lock (this)
            {
                _diBuffers[provider] = new Dictionary<int, bool[]> { { 0, new bool[diCount] } };
                _doBuffers[provider] = new Dictionary<int, bool[]> { { 0, new bool[doCount] } };
                _aiBuffers[provider] = new Dictionary<int, short[]> { { 0, new short[aiCount * 2] } };
                _aoBuffers[provider] = new Dictionary<int, short[]> { { 0, new short[aoCount * 2] } };
                _points[provider] = new Dictionary<string, object>();
                _outputState[provider] = new Dictionary<string, object>();
                _doLists[provider] = new List<DOAccessor>();
                _aoLists[provider] = new List<AOAccessor>();
            }
        }

        public Dictionary<int, bool[]> GetDiBuffer(string provider) => Get(_diBuffers, provider);
        public Dictionary<int, bool[]> GetDoBuffer(string provider) => Get(_doBuffers, provider);
        public Dictionary<int, short[]> GetAiBuffer(string provider) => Get(_aiBuffers, provider);
        public Dictionary<int, short[]> GetAoBuffer(string provider) => Get(_aoBuffers, provider);

        private Dictionary<int, T[]> Get<T>(Dictionary<string, Dictionary<int, T[]>> all, string provider)
        {
            lock (this)
            {
                if (all.TryGetValue(provider, out var buffers))
                    return buffers;
            }
            throw new Exception("No I/O buffer defined for provider " + provider);
        }

        public void SetIoMap(string provider, int blockOffset, List<DIAccessor> accessors)
        {
            lock (this)
            {
                foreach (var acc in accessors)
                {
                    CheckRange(acc.Name, acc.Index, acc.Buffer.Length);
                    DiTable[acc.Name] = acc;
                    _points[provider][ShortName(acc.Name)] = acc;
                }
            }
        }

        public void SetIoMap(string provider, int blockOffset, List<DOAccessor> accessors)
        {
            lock (this)
            {
                foreach (var acc in accessors)
                {
                    CheckRange(acc.Name, acc.Index, acc.Buffer.Length);
                    DoTable[acc.Name] = acc;
                    _points[provider][ShortName(acc.Name)] = acc;
                    _doLists[provider].Add(acc);
                    _outputState[provider][acc.Name] = acc.Value;
                }
            }
        }

        public void SetIoMap(string provider, int blockOffset, List<AIAccessor> accessors)
        {
            lock (this)
            {
                foreach (var acc in accessors)
                {
                    CheckRange(acc.Name, acc.Index + 1, acc.Buffer.Length);
                    AiTable[acc.Name] = acc;
                    _points[provider][ShortName(acc.Name)] = acc;
                }
            }
        }

        public void SetIoMap(string provider, int blockOffset, List<AOAccessor> accessors)
        {
            lock (this)
            {
                foreach (var acc in accessors)
                {
                    CheckRange(acc.Name, acc.Index + 1, acc.Buffer.Length);
                    AoTable[acc.Name] = acc;
                    _points[provider][ShortName(acc.Name)] = acc;
                    _aoLists[provider].Add(acc);
                    _outputState[provider][acc.Name] = ReadFloat(acc.Buffer, acc.Index);
                }
            }
        }

        public void SetBufferValue(string provider, string name, object value)
        {
            lock (this)
            {
                if (!_points.TryGetValue(provider, out var points) || !points.TryGetValue(ShortName(name), out var acc))
                    return;

                switch (acc)
                {
                    case DIAccessor di:
                        di.Buffer[di.Index] = Convert.ToBoolean(value);
                        break;
                    case DOAccessor dout:
                        // An output the program changed since the last scan is still to be sent:
                        // the device's report of an earlier value must not undo it.
                        if (!PendingOutput(provider, dout.Name, dout.Buffer[dout.Index]))
                        {
                            dout.Buffer[dout.Index] = Convert.ToBoolean(value);
                            _outputState[provider][dout.Name] = dout.Buffer[dout.Index];
                        }
                        break;
                    case AIAccessor ai:
                        WriteFloat(ai.Buffer, ai.Index, Convert.ToSingle(value));
                        break;
                    case AOAccessor ao:
                        if (!PendingOutput(provider, ao.Name, ReadFloat(ao.Buffer, ao.Index)))
                        {
                            WriteFloat(ao.Buffer, ao.Index, Convert.ToSingle(value));
                            _outputState[provider][ao.Name] = ReadFloat(ao.Buffer, ao.Index);
                        }
                        break;
                }
            }
        }

        /// <summary>Whether the output's value in the buffer differs from the one last sent to or reported by the device.</summary>
        private bool PendingOutput(string provider, string name, object bufferValue)
            => _outputState[provider].TryGetValue(name, out var last) && !last.Equals(bufferValue);

        public List<KeyValuePair<string, object>> GetChangedOutputs(string provider)
        {
            var changed = new List<KeyValuePair<string, object>>();
            lock (this)
            {
                if (!_outputState.TryGetValue(provider, out var state))
                    return changed;

                foreach (var dout in _doLists[provider])
                {
                    bool v = dout.Buffer[dout.Index];
                    if (!state.TryGetValue(dout.Name, out var last) || !last.Equals(v))
                    {
                        state[dout.Name] = v;
                        changed.Add(new KeyValuePair<string, object>(dout.Name, v));
                    }
                }
                foreach (var ao in _aoLists[provider])
                {
                    float v = ReadFloat(ao.Buffer, ao.Index);
                    if (!state.TryGetValue(ao.Name, out var last) || !last.Equals(v))
                    {
                        state[ao.Name] = v;
                        changed.Add(new KeyValuePair<string, object>(ao.Name, v));
                    }
                }
            }
            return changed;
        }

        private static void CheckRange(string name, int lastIndex, int length)
        {
            if (lastIndex >= length || lastIndex < 0)
                throw new Exception($"I/O point {name} lies outside its buffer (position {lastIndex}, size {length}); its Index must be below the number of points of its kind");
        }

        private static string ShortName(string name)
        {
            int dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(dot + 1);
        }

        /// <summary>The float held in words index (low) and index + 1 (high).</summary>
        private static float ReadFloat(short[] buffer, int index)
        {
            var low = BitConverter.GetBytes(buffer[index]);
            var high = BitConverter.GetBytes(buffer[index + 1]);
            return BitConverter.ToSingle(new[] { low[0], low[1], high[0], high[1] }, 0);
        }

        private static void WriteFloat(short[] buffer, int index, float value)
        {
            var bytes = BitConverter.GetBytes(value);
            buffer[index] = BitConverter.ToInt16(bytes, 0);
            buffer[index + 1] = BitConverter.ToInt16(bytes, 2);
        }
    }
}
