namespace MiriTor.Connection
{
    /// <summary>
    /// Values are explicit and not contiguous: 13 to 20 are unassigned. Stored in a ushort.
    /// </summary>
    public enum eProducerType : ushort
    {
        None = 0,
        Chassis2WD = 1,
        Chassis4WD = 2,
        Engine = 3,
        Motorbike = 4,
        GoKart = 5,
        Lawnmower = 6,
        BrakeTester = 7,
        UnknownDyno = 8,
        oldECU = 9,
        PC = 10,
        HubDyno = 11,
        Quadra = 12,
        OBDII = 21,
        WeatherStation = 22,
        GasAnalyzer = 23,
        FuelFlow = 24,

        // Dyno client names: a dyno whose type is not known yet, and the USB dyno's models
        CANconverter = UnknownDyno,
        ProducerTypeUSB = UnknownDyno,
        ProducerTypeInvalid = UnknownDyno,
        ProducerType2d = Chassis2WD,
        ProducerType3d = Chassis4WD,
        ProducerTypeXT2 = Chassis2WD,
        ProducerTypeXT6 = Chassis4WD,
        ProducerTypeXL6 = Chassis4WD
    }
}
