namespace PATDataLink.MessageFrames
{
    internal enum FrameType
    {
        Status,
        Version,
        GetDateTime,
        SetDateTime,
        PrepareMeasurement,
        StartMeasurement,
        ReadMeasurement,
        StopMeasurement,
        MeterModeChange,
        InitializeUpdate,
        UpdatePackage,
        FinishUpdate,
        VariableLength
    }
}
