/*
 * Robot contract that exposes status, a homed flag, three offset readings and move information,
 * plus motion commands that each return bool. Picking and placing are offered whole and also split
 * into extend and retract halves. Speeds are set, saved and queried by a string key.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Sorter.Common;

    using MECF.Framework.Common.CommonData;
    using MECF.Framework.Common.Equipment;

    using Venus_Core;

    using Hand = Torrozo.Sorter.Common.Hand;

    public interface ITransferRobot
    {
        RState Status { get; }

        RobotMoveInfo TMRobotMoveInfo { get; }

        bool IsHomed { get; }

        double Offset_X { get; }

        double Offset_Y { get; }

        double Offset_D { get; }

        string WithWaferSpeed { get; }

        string NoWaferSpeed { get; }

        bool Home();

        bool Halt();

        /// <summary>
        /// Optional-parameter defaults are compiled into the call site. Callers that omit hand and
        /// call through this interface therefore pass Blade1, whatever default an implementation
        /// declares.
        /// </summary>
        bool CheckLoad(Hand hand = Hand.Blade1);

        bool ReQueryLoadA();

        bool ReQueryLoadB();

        bool QueryAwc();

        bool Goto(ModuleName station, int slot, Hand hand);

        bool MoveTo(ModuleName stnFrom, ModuleName stnTo, Hand hand);

        /// <summary>
        /// Pick and Place perform the whole operation in one call; the Extend and Retract members
        /// expose the two halves separately.
        /// </summary>
        bool PickExtend(ModuleName chamber, int slot, Hand hand);

        bool PickRetract(ModuleName chamber, int slot, Hand hand);

        bool PlaceExtend(ModuleName chamber, int slot, Hand hand);

        bool PlaceRetract(ModuleName chamber, int slot, Hand hand);

        bool Pick(ModuleName station, int slot, Hand hand);

        /// <summary>
        /// 带偏移量取片
        /// </summary>
        /// <param name="station">取片位置</param>
        /// <param name="slot">取片槽位</param>
        /// <param name="hand">A or B hand</param>
        /// <param name="Roffset">R偏移</param>
        /// <param name="Toffset">Theta偏移</param>
        /// <returns></returns>
        bool PickWithOffset(ModuleName station, int slot, Hand hand, int Roffset, int Toffset);

        bool Place(ModuleName station, int slot, Hand hand);


        /// <summary>
        /// The speed methods take the withwafer key as a string, matching the string-typed
        /// WithWaferSpeed and NoWaferSpeed properties.
        /// </summary>
        bool SetSpeed(string withwafer, float speed);

        bool SaveSpeed(string withwafer);

        bool QuerySpeed(string withwafer);

        bool ServeOn(bool IsOn);

        void SetRobotMovingInfo(RobotAction action, Hand hand, ModuleName target);
    }
}
