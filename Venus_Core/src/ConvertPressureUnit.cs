namespace Venus_Core
{
    public class ConvertPressureUnit
    {
        /// <summary>
        /// 将单位为mTorr的值转换为Pa
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static float ConvertmTorrToPa(float value)
        {
            return value * 0.1333f;
        }

        /// <summary>
        /// 将单位为Pa的值转换为mTorr
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static float ConvertPaTomtorr(float value)
        {
            return value * 7.5006f;
        }
    }
}
