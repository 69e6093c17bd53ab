// Stand-in for the maker's framework: MECF.Framework.RT.Core.IoProviders.IoProvider, the base of an I/O provider (PLC link).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.RT.Core.IoProviders
{
    /// <summary>
    /// A provider fills the DI/AI buffers of its source from the device and sends its DO/AO
    /// buffers to it. After Initialize, Start runs a scan thread: it reads inputs through
    /// ReadDi/ReadAi (a null result leaves the buffer as it is), hands the output buffers to
    /// WriteDo/WriteAo, and passes every output whose buffer value changed to SetValue.
    /// </summary>
    public abstract class IoProvider
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public IoProviderStateEnum State { get; protected set; } = IoProviderStateEnum.Uninitialized;

        /// <summary>Milliseconds between two scans.</summary>
        public int ScanInterval { get; set; } = 10;

        protected IIoBuffer _buffer;
        /// <summary>Buffer source name, "&lt;module&gt;.&lt;name&gt;".</summary>
        protected string _source;
        protected XmlElement _nodeParameter;
        protected List<IoBlockItem> _blockSections;

        private Thread _scanThread;
        private volatile bool _scanning;
        private string _lastScanError;

        public string Source => _source;

        public abstract void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, string ioMappingPathFile, string ioModule);

        protected abstract void SetParameter(XmlElement nodeParameter);
        public abstract void Open();
        protected abstract void Close();
        protected abstract short[] ReadAi(int offset, int size);
        protected abstract bool[] ReadDi(int offset, int size);
        protected abstract void WriteAo(int offset, short[] buffer);
        protected abstract void WriteDo(int offset, bool[] buffer);

        /// <summary>Sends one output (full point name, bool or float) to the device.</summary>
        public abstract void SetValue(string variableName, object value);

        public void Start()
        {
            Open();
            _scanning = true;
            _scanThread = new Thread(ScanLoop) { IsBackground = true, Name = "IoProvider " + _source };
            _scanThread.Start();
        }

        public void Stop()
        {
            _scanning = false;
            if (_scanThread != null && _scanThread != Thread.CurrentThread)
                _scanThread.Join(1000);
            _scanThread = null;
            Close();
            State = IoProviderStateEnum.Stopped;
        }

        private void ScanLoop()
        {
            while (_scanning)
            {
                try
                {
                    Scan();
                    _lastScanError = null;
                }
                catch (Exception ex)
                {
                    // The same failure is logged once, not on every scan.
                    if (ex.Message != _lastScanError)
                    {
                        _lastScanError = ex.Message;
                        LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"I/O provider {_source} scan failed: {ex.Message}");
                    }
                }
                Thread.Sleep(ScanInterval);
            }
        }

        private void Scan()
        {
            foreach (var block in _buffer.GetDiBuffer(_source))
            {
                var values = ReadDi(block.Key, block.Value.Length);
                if (values != null)
                    Array.Copy(values, block.Value, Math.Min(values.Length, block.Value.Length));
            }
            foreach (var block in _buffer.GetAiBuffer(_source))
            {
                var values = ReadAi(block.Key, block.Value.Length);
                if (values != null)
                    Array.Copy(values, block.Value, Math.Min(values.Length, block.Value.Length));
            }
            foreach (var block in _buffer.GetDoBuffer(_source))
                WriteDo(block.Key, block.Value);
            foreach (var block in _buffer.GetAoBuffer(_source))
                WriteAo(block.Key, block.Value);

            foreach (var change in _buffer.GetChangedOutputs(_source))
                SetValue(change.Key, change.Value);
        }
    }
}
