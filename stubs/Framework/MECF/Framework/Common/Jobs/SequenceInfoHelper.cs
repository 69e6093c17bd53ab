// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.SequenceInfoHelper, reads a sequence by its name.
using System;
using System.Xml;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// A sequence is the text the recipe file manager keeps under its name, in this form:
    /// <code>
    /// &lt;Sequence LLInOutPath="DInDOut" LLDelayTime="0"&gt;
    ///   &lt;Step Module="LLA,LLB" /&gt;
    ///   &lt;Step Module="PMA,PMB" PMARecipe="etch" PMBRecipe="etch" PMAWTWCleanRecipe="" /&gt;
    ///   &lt;Step Module="LLA,LLB" /&gt;
    /// &lt;/Sequence&gt;
    /// </code>
    /// Each Step's Module lists the modules it may use (separated by ',' or ';'); its other
    /// attributes are the step's parameters. LLInOutPath is a SequenceLLInOutPath name (default
    /// DInDOut), LLDelayTime seconds (default 0), WTWCleanRecipe the clean recipe run after each
    /// wafer (default none).
    /// </summary>
    public static class SequenceInfoHelper
    {
        /// <summary>The sequence of the name; null (logged) when there is none or it cannot be read.</summary>
        public static SequenceInfo GetInfo(string sequenceName)
        {
            if (string.IsNullOrWhiteSpace(sequenceName))
                return null;

            string name = sequenceName.Trim();
            string content = Singleton<RecipeFileManager>.Instance.GetSequence(name, false);
            if (string.IsNullOrWhiteSpace(content))
            {
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, $"Sequence {name} not found");
                return null;
            }

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(content);
                XmlElement root = doc.DocumentElement;
                var info = new SequenceInfo { Name = name };

                string path = root.GetAttribute("LLInOutPath");
                if (!string.IsNullOrWhiteSpace(path))
                    info.LLInOutPath = (SequenceLLInOutPath)Enum.Parse(typeof(SequenceLLInOutPath), path.Trim());
                string delay = root.GetAttribute("LLDelayTime");
                if (!string.IsNullOrWhiteSpace(delay))
                    info.LLDelayTime = int.Parse(delay.Trim());
                info.WTWCleanRecipe = root.GetAttribute("WTWCleanRecipe").Trim();

                foreach (XmlNode node in root.SelectNodes("Step"))
                {
                    var step = new SequenceStepInfo();
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == "Module")
                        {
                            foreach (string module in attr.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                                step.StepModules.Add(ModuleHelper.Converter(module.Trim()));
                        }
                        else
                        {
                            step.StepParameter[attr.Name] = attr.Value;
                        }
                    }
                    info.Steps.Add(step);
                }
                return info;
            }
            catch (Exception ex)
            {
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, $"Sequence {name} is not valid: {ex.Message}");
                return null;
            }
        }

        /// <summary>The sequence of the name for the Kepler2200 scheduler; read as GetInfo reads it.</summary>
        public static SequenceInfo KeplerGetInfo(string sequenceName)
        {
            return GetInfo(sequenceName);
        }
    }
}
