namespace PATDataLink.MessageFrames.SendFrames
{
    internal interface ISendDataFrame
    {
        int Length { get; }

        byte[] Data { get; }
    }
}
