/*
 * Pairs a door's open flag with its position string; the constructor stores both as given, and
 * both stay writable afterwards.
 */
namespace Venus_Core
{
    public class ChamberInfo
    {
        public bool DoorIsOpen { get; set; }
        /// <summary>
        /// 门的位置，对应着腔室名称。usPM1等
        /// </summary>
        public string Position { get; set; }

        public ChamberInfo(bool doorIsOpen, string position)
        {
            DoorIsOpen = doorIsOpen;
            this.Position = position;
        }
    }
}
