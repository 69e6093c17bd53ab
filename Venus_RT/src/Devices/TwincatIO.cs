/*
 * Provides an IO provider that binds items from an XML mapping file to TwinCAT variables through a
 * TwincatAdoManager, plus a static registry that finds a provider by module. Initialize reads the
 * variable prefix and builds DI, DO, AO and AI accessors in the shared IO buffer, subscribing each
 * item's variable as it goes. It then connects the ADO manager and starts a background writer.
 * Subscribed values come back through UpdateInputVariable into the buffer, and SetValue queues
 * writes that the writer thread sends one at a time. The block Read/Write overrides do nothing;
 * data moves only through the subscriptions and the queue.
 */
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Twincat;
using MECF.Framework.RT.Core.IoProviders;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Venus_RT.Devices
{

    public static class TwinCatMananger
    {
        /// <summary>
        /// Static and unlocked; it holds one provider per module and is filled by
        /// TwincatIO.Initialize.
        /// </summary>
        private static Dictionary<ModuleName, TwincatIO> _mod2twio = new Dictionary<ModuleName, TwincatIO>();

        public static void AddTwinCatWithModule(ModuleName mod, TwincatIO twio)
        {
            // Dictionary.Add throws ArgumentException if the module is already registered, so a
            // second Initialize for the same module fails here.
            _mod2twio.Add(mod, twio);
        }

        public static TwincatIO GetTwinCatByModuleName(ModuleName mod)
        {
            // Throws KeyNotFoundException for a module whose provider has not been initialized.
            return _mod2twio[mod];
        }
    }
    /// <summary>
    /// Twincat IO manager
    /// </summary>
    public class TwincatIO : IoProvider
    {
        /// <summary>
        /// Name-keyed store of feedback values. AddSignal overwrites an existing name, and
        /// GetSignal throws KeyNotFoundException for a name never added instead of returning null.
        /// </summary>
        public class TwincatFeedbackBuffer
        {
            public void AddSignal(string name, object value)
            {
                _feedbackSignal[name] = value;
            }

            public object GetSignal(string name)
            {
                if (_feedbackSignal.TryGetValue(name, out var value))
                {
                    return value;
                }
                else
                {
                    throw new KeyNotFoundException($"Signal with name '{name}' not found.");
                }
            }

            private readonly Dictionary<string, object> _feedbackSignal = new Dictionary<string, object>();
        }

        private Thread _writeThread;
        private bool _isRunning;
        private TwincatAdoManager _adoManager;

        public override void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, string ioMappingPathFile, string ioModule)
        {
            Module = module;
            Name = name;
            // Created first because SetIoMap subscribes variables on it and SetParameter later
            // connects and starts it.
            _adoManager = new TwincatAdoManager();
            Singleton<TwincatAdoObjectManager>.Instance.InitializeModuleAdoManager(module, _adoManager);
            // The prefix must be settled before SetIoMap, since every subscribed variable name is
            // built from it; without this config item the default "MAIN" stays.
            if (SC.ContainsItem("System.TwincatPrefix"))
            {
                _prefix = SC.GetStringValue("System.TwincatPrefix");
            }

            // _source, e.g. "PM1.IO" for module "PM1" and name "IO", is the key for the buffer
            // block and for every value written back.
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;
            SetIoMap(_source, 0, ioMappingPathFile, ioModule);

            SetRecipe(_source, ioModule);
            // The connection starts only after SetIoMap has registered all subscriptions.
            SetParameter(nodeParameter);

            // _isRunning must be true before Start, or the writer loop would exit at once. As a
            // background thread, the writer does not keep the process alive.
            State = IoProviderStateEnum.IDLE;
            _writeThread = new Thread(WriteThreadCallBack);
            _writeThread.IsBackground = true;
            _isRunning = true;
            _writeThread.Start();
            // ModuleHelper.Converter turns the module string into the ModuleName used as the
            // registry key.
            TwinCatMananger.AddTwinCatWithModule(ModuleHelper.Converter(module), this);
        }

        protected override void SetParameter(XmlElement nodeParameter)
        {
            string ip = nodeParameter.GetAttribute("ip");
            // int.Parse throws if the port attribute is missing or not numeric, which aborts
            // Initialize before the writer thread starts.
            int port = int.Parse(nodeParameter.GetAttribute("port"));

            string ipValue = ip;

            _adoManager.Initialize(ipValue, port);
            _adoManager.Start();
        }
        #region Init
        /// <summary>
        /// Loads the mapping file and handles its four sections the same way. Items with an empty
        /// Name are skipped, items whose Index is not an integer are skipped silently, and a
        /// missing buffer for blockOffset throws.
        /// </summary>
        private void SetIoMap(string provider, int blockOffset, string xmlPathFile, string module = "")
        {
            XmlDocument mapFile = new XmlDocument();

            mapFile.Load(xmlPathFile);

            XmlNodeList diItems = mapFile.SelectNodes("IO_DEFINE/Dig_In/DI_ITEM");
            XmlNodeList doItems = mapFile.SelectNodes("IO_DEFINE/Dig_Out/DO_ITEM");
            XmlNodeList aoItems = mapFile.SelectNodes("IO_DEFINE/Ana_Out/AO_ITEM");
            XmlNodeList aiItems = mapFile.SelectNodes("IO_DEFINE/Ana_In/AI_ITEM");

            // Block sizes are the raw node counts, so skipped items still take room in the buffer.
            _buffer.SetBufferBlock(provider, doItems.Count, diItems.Count, aiItems.Count, aoItems.Count);

            Dictionary<int, bool[]> dictDiBuffers = _buffer.GetDiBuffer(provider);

            List<DIAccessor> setIoTableDIAccessor = new List<DIAccessor>();
            foreach (var node in diItems)
            {
                if (node is XmlElement element)
                {
                    string strDiIndex = element.GetAttribute("Index");
                    string diName = element.GetAttribute("Name");
                    string diAddr = element.GetAttribute("Addr");
                    string description = element.GetAttribute("Description");
                    if (!string.IsNullOrEmpty(diName))
                    {
                        diName = diName.Trim(); strDiIndex = strDiIndex.Trim();
                        // Accessor names carry the module prefix, e.g. "PM1.DI_X", while the
                        // TwinCAT variable name is built from the bare name.
                        var name = (string.IsNullOrEmpty(module) ? diName : module + "." + diName);
                        if (int.TryParse(strDiIndex, out int diIndex))
                        {
                            if (!dictDiBuffers.ContainsKey(blockOffset))
                                throw new Exception("Not defined DI buffer from IO provider, " + provider);

                            // The same bool array is passed as both buffers of the DI accessor.
                            setIoTableDIAccessor.Add(new DIAccessor(name, diIndex, dictDiBuffers[blockOffset], dictDiBuffers[blockOffset])
                            {
                                IoTableIndex = diIndex,
                                Addr = diAddr,
                                Provider = provider,
                                BlockOffset = blockOffset,
                                Description = description
                            });
                            // DI variables subscribe with size 1 and only as inputs.
                            _adoManager.Subscribe(GetTwincatVariableName(module, diName), 1, UpdateInputVariable);
                        }
                    }
                }
            }
            _buffer.SetIoMap(provider, blockOffset, setIoTableDIAccessor);

            Dictionary<int, bool[]> dictDoBuffers = _buffer.GetDoBuffer(provider);
            List<DOAccessor> setIoTableDOAccessor = new List<DOAccessor>();
            foreach (var node in doItems)
            {
                if (node is XmlElement element)
                {
                    string strDoIndex = element.GetAttribute("Index");
                    string doName = element.GetAttribute("Name");
                    string doAddr = element.GetAttribute("Addr");
                    string description = element.GetAttribute("Description");
                    if (!string.IsNullOrEmpty(doName))
                    {
                        doName = doName.Trim(); strDoIndex = strDoIndex.Trim();
                        var name = (string.IsNullOrEmpty(module) ? doName : module + "." + doName);
                        if (int.TryParse(strDoIndex, out int doIndex))
                        {
                            if (!dictDoBuffers.ContainsKey(blockOffset))
                                throw new Exception("Not defined DO buffer from IO provider, " + provider);

                            setIoTableDOAccessor.Add(new DOAccessor(name, doIndex, dictDoBuffers[blockOffset])
                            {
                                IoTableIndex = doIndex,
                                Addr = doAddr,
                                Provider = provider,
                                BlockOffset = blockOffset,
                                Description = description
                            });
                            // Each DO is both read back, so the buffer follows the controller's
                            // value, and registered as an output that the writer thread can write.
                            _adoManager.Subscribe(GetTwincatVariableName(module, doName), 1, UpdateInputVariable);
                            _adoManager.SubscribeOutput(GetTwincatVariableName(module, doName));
                        }
                    }
                }
            }
            _buffer.SetIoMap(provider, blockOffset, setIoTableDOAccessor);

            Dictionary<int, short[]> dictAoBuffers = _buffer.GetAoBuffer(provider);
            List<AOAccessor> setIoTableAOAccessor = new List<AOAccessor>();
            foreach (var node in aoItems)
            {
                if (node is XmlElement element)
                {
                    string strAoIndex = element.GetAttribute("Index");
                    string aoName = element.GetAttribute("Name");
                    string aoAddr = element.GetAttribute("Addr");
                    string description = element.GetAttribute("Description");
                    if (!string.IsNullOrEmpty(aoName))
                    {
                        aoName = aoName.Trim(); strAoIndex = strAoIndex.Trim();
                        var name = (string.IsNullOrEmpty(module) ? aoName : module + "." + aoName);
                        if (int.TryParse(strAoIndex, out int aoIndex))
                        {
                            if (!dictAoBuffers.ContainsKey(blockOffset))
                                throw new Exception("Not defined AO buffer from IO provider, " + provider);

                            // The accessor offset is twice the table index; e.g. Index 3 gives
                            // offset 6 in the short buffer, while IoTableIndex keeps 3. AI
                            // accessors use the same rule.
                            AOAccessor acc = new AOAccessor(name, aoIndex * 2, dictAoBuffers[blockOffset])
                            {
                                IoTableIndex = aoIndex,
                                Addr = aoAddr,
                                Provider = provider,
                                BlockOffset = blockOffset,
                                Description = description
                            };
                            setIoTableAOAccessor.Add(acc);
                            // Analog items subscribe with size 4; AO is also registered as an
                            // output, while AI is only an input.
                            _adoManager.Subscribe(GetTwincatVariableName(module, aoName), 4, UpdateInputVariable);
                            _adoManager.SubscribeOutput(GetTwincatVariableName(module, aoName));
                        }
                    }
                }
            }
            _buffer.SetIoMap(provider, blockOffset, setIoTableAOAccessor);

            Dictionary<int, short[]> dictAiBuffers = _buffer.GetAiBuffer(provider);
            List<AIAccessor> setIoTableAIAccessor = new List<AIAccessor>();
            foreach (var node in aiItems)
            {
                if (node is XmlElement element)
                {
                    string strIndex = element.GetAttribute("Index");
                    string name = element.GetAttribute("Name");
                    string addr = element.GetAttribute("Addr");
                    string description = element.GetAttribute("Description");
                    if (!string.IsNullOrEmpty(name))
                    {
                        name = name.Trim(); strIndex = strIndex.Trim();
                        var indexName = string.IsNullOrEmpty(module) ? name : module + "." + name;
                        if (int.TryParse(strIndex, out int aiIndex))
                        {
                            if (!dictAiBuffers.ContainsKey(blockOffset))
                                throw new Exception("Not defined AI buffer from IO provider, " + provider);

                            AIAccessor ai = new AIAccessor(indexName, aiIndex * 2, dictAiBuffers[blockOffset])
                            {
                                IoTableIndex = aiIndex,
                                Addr = addr,
                                Provider = provider,
                                BlockOffset = blockOffset,
                                Description = description
                            };
                            setIoTableAIAccessor.Add(ai);
                            _adoManager.Subscribe(GetTwincatVariableName(module, name), 4, UpdateInputVariable);
                        }
                    }
                }
            }
            _buffer.SetIoMap(provider, blockOffset, setIoTableAIAccessor);
        }

        string _prefix = "MAIN";
        string _structName = "PcComm";
        /// <summary>
        /// The result depends only on _prefix and name. With prefix "MAIN", name "DO_X" gives
        /// "MAIN.PcComm.DO_X"; with an empty prefix the bare name comes back.
        /// </summary>
        private string GetTwincatVariableName(string module, string name)
        {
            if (!string.IsNullOrEmpty(_prefix))
            {
                return _prefix + "." + _structName + "." + name;
            }

            return name;
        }

        private void UpdateInputVariable(string variableName, object value)
        {
            if (!string.IsNullOrEmpty(_prefix))
            {
                // Strips "MAIN.", so "MAIN.PcComm.DO_X" becomes the buffer key "PcComm.DO_X".
                // Replace removes every occurrence of the prefix and dot, not only the leading
                // one.
                _buffer.SetBufferValue(_source, variableName.Replace(_prefix + ".", "") ?? "", value);
            }
            else
            {
                // Without a prefix, the module is prepended instead, e.g. "PM1.DO_X".
                _buffer.SetBufferValue(_source, this.Module + "." + variableName, value);
            }
        }

        protected override void Close()
        {
            // Cleared first so SetValue stops queuing and the writer loop ends on its next check.
            _isRunning = false;

            ConcurrentQueue<(string key, object value)> writeQueue = _writeQueue;
            // Drains pending writes so they are discarded rather than sent.
            while (writeQueue.Count != 0)
            {
                try { writeQueue.TryDequeue(out _); } catch { }
            }

            if (_writeThread != null)
            {
                // Any exception from Abort is swallowed, and the reference is cleared either way.
                try { _writeThread.Abort(); } catch { }
                _writeThread = null;
            }
        }

        public override void Open() { }

        /// <summary>
        /// Returns null; input values reach the buffer through the subscription callbacks, not
        /// through block reads.
        /// </summary>
        protected override short[] ReadAi(int offset, int size)
        {
            return null;
        }

        protected override bool[] ReadDi(int offset, int size)
        {
            return null;
        }

        /// <summary>
        /// Both block writes do nothing; outputs go out through SetValue and the write queue.
        /// </summary>
        protected override void WriteAo(int offset, short[] buffer) { }

        protected override void WriteDo(int offset, bool[] buffer) { }

        public override void SetValue(string variableName, object value)
        {
            // After Close, writes are logged and dropped rather than queued.
            if (_isRunning)
            {
                _writeQueue.Enqueue((variableName, value));
            }
            else
            {
                LOG.Write(eEvent.ERR_TWINCAT, Module, $"{Module}.{Name} stopped");
            }
        }
        /// <summary>
        /// Shared between SetValue callers and the writer thread; ConcurrentQueue lets both sides
        /// enqueue and dequeue without a lock. Keys are buffer-side names that may carry the module
        /// prefix.
        /// </summary>
        private readonly ConcurrentQueue<(string key, object value)> _writeQueue = new ConcurrentQueue<(string key, object value)>();

        private void WriteThreadCallBack()
        {
            while (_isRunning)
            {
                // Idles 5 ms while the queue is empty. Otherwise it sends one value per pass and
                // pauses 1 ms between passes.
                if (_writeQueue.Count == 0)
                {
                    Thread.Sleep(5);
                    continue;
                }
                if (_writeQueue.TryDequeue(out var dequeueObject))
                {
                    // Key "PM1.DO_X" with module "PM1" becomes "DO_X", then "MAIN.PcComm.DO_X"
                    // with the default prefix.
                    var k = dequeueObject.key.Replace(Module + ".", "");
                    var name = GetTwincatVariableName(Module, k);
                    (bool retOK, int retRes) = _adoManager.WriteValue(name, dequeueObject.value);
                    // Only a failure with result code 1 is requeued, and only when no newer
                    // write to the same variable is already queued. All other failures are dropped.
                    if (!retOK && retRes == 1 && !_writeQueue.Any(w => w.key == dequeueObject.key))
                    {
                        _writeQueue.Enqueue(dequeueObject);
                    }
                }
                Thread.Sleep(1);
            }
        }
        private void UpdateRecipeFeedBackVariable(string variableName, object value)
        {
        }

        /// <summary>
        /// Reads one field value at the cursor and advances the cursor by the type's size: 1 for
        /// Boolean, 2 for Int16, 4 for Int32 or float, 8 for double. Starting at 0, an Int16 then
        /// an Int32 leave the cursor at 6. Any other type returns null and leaves the cursor
        /// unchanged.
        /// </summary>
        private new object GetPropertyValue(FieldInfo propertyInfo, byte[] bytes, ref int bytesNumber)
        {
            switch (propertyInfo.FieldType.Name.ToLower())
            {
                case "boolean":
                    {
                        // Only a byte of exactly 0x01 reads as true; 0x02, for example, reads as
                        // false.
                        return bytes[bytesNumber++] == 0x01;
                    }
                case "int16":
                    {
                        short res = BitConverter.ToInt16(bytes, bytesNumber);
                        bytesNumber = bytesNumber + 2;
                        return res;
                    }
                case "int32":
                    {
                        int res = BitConverter.ToInt32(bytes, bytesNumber);
                        bytesNumber = bytesNumber + 4;
                        return res;
                    }
                case "float":
                    {
                        float res = BitConverter.ToSingle(bytes, bytesNumber);
                        bytesNumber = bytesNumber + 4;
                        return res;
                    }
                case "double":
                    {
                        double res = BitConverter.ToDouble(bytes, bytesNumber);
                        bytesNumber = bytesNumber + 8;
                        return res;
                    }
            }
            return null;
        }

        private void SetRecipe(string source, string module = "")
        {
           
        }

        /// <summary>
        /// Gives 1 for Boolean, 2 for Int16 and 0 for any other type name, ignoring case.
        /// </summary>
        private int GetDataTypeLength(string type)
        {
            switch (type.ToLower())
            {
                case "boolean": return 1;
                case "int16": return 2;
            }
            return 0;
        }
        #endregion
    }
}
