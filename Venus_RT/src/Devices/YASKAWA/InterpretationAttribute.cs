/*
 * Attaches descriptive text to an enum or enum member; Extension.Interpretation returns Comment,
 * falling back to the member name when the attribute is absent.
 */
namespace Venus_RT.Devices.YASKAWA
{
    using System;

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public class InterpretationAttribute : Attribute
    {
        #region Constructors

        /// <summary>
        /// 返回说明属性
        /// </summary>
        /// <param name="str">描述</param>
        public InterpretationAttribute(string str)
        {
            this.Comment =  str;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Comment 属性
        /// </summary>
        public string Comment { get; set; }
        #endregion
    }
}
