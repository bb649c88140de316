/*
 * Pairs a response with the sequence number of the message it answers.
 */
namespace TaskLibrary.Channels
{
    public struct RecordedResponse<TResponse>
    {
        public int SequenceNumber { get; }
        public TResponse Response { get; }

        public RecordedResponse(int sequenceNumber, TResponse response)
        {
            SequenceNumber = sequenceNumber;
            Response = response;
        }
    }
}
