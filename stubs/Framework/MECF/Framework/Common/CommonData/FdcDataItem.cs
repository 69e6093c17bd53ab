// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.FdcDataItem, the samples of one data item taken for fault detection.
using System;
using System.Collections.Generic;

namespace MECF.Framework.Common.CommonData
{
    public class FdcDataItem
    {
        /// <summary>The data name (key) and its reference value.</summary>
        public KeyValuePair<string, float> KeyValue { get; set; }

        /// <summary>The data name polled for each sample.</summary>
        public string Name => KeyValue.Key;

        public int SampleCount { get; private set; }
        public float MinValue { get; private set; }
        public float MaxValue { get; private set; }
        public float AverageValue => SampleCount == 0 ? 0 : (float)(_sum / SampleCount);
        public float LastValue { get; private set; }

        private double _sum;

        /// <summary>Adds one sample.</summary>
        public void Update(float value)
        {
            if (SampleCount == 0)
            {
                MinValue = value;
                MaxValue = value;
            }
            else
            {
                MinValue = Math.Min(MinValue, value);
                MaxValue = Math.Max(MaxValue, value);
            }
            _sum += value;
            LastValue = value;
            SampleCount++;
        }

        /// <summary>Forgets all samples.</summary>
        public void Clear()
        {
            SampleCount = 0;
            MinValue = 0;
            MaxValue = 0;
            LastValue = 0;
            _sum = 0;
        }
    }
}
