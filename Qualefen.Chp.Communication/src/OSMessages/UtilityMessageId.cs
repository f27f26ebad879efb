namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// Utility message IDs which can be assigned to
    /// <see cref="UtilityMessage.CurrentUtilityMessageId"/> to initiate a 
    /// request, choose a response, or distinguish a confirmation message.
    /// </summary>
    public enum UtilityMessageId
    {
        /// <summary>
        /// No protocol utility message.
        /// </summary>
        None = 0,

        /// <summary>
        /// The Acknowledgment confirmation message to use for the utility message.
        /// </summary>
        Acknowledgment = 5,
        /// <summary>
        /// Proper requests requiring acknowledgement with a string response
        /// </summary>
        AcknowledgementWithString,

        /// <summary>
        /// The SetupWatchList request message to use for the utility message.
        /// </summary>
        SetupWatchListRequest= 10,

        /// <summary>
        /// The Watch request message to use for the utility message.
        /// </summary>
        WatchRequestMessage = 11,

        /// <summary>
        /// The WatchData response message to use for the utility message.
        /// </summary>
        WatchDataResponseMessage = 12,

        /// <summary>
        /// These take implicit values after WatchDataResponseMessage (12), so they are 13, 14 and
        /// 15. Inserting a member above them shifts all three.
        /// </summary>
        SetupAlternateWatchListRequest,
        AlternateWatchRequestMessage,
        AlternateWatchDataResponseMessage,

        /// <summary>
        /// The Set Time request message to use for the utility message.
        /// </summary>
        SetTime = 20,

        /// <summary>
        /// The Get Time request message to use for the utility message.
        /// </summary>
        GetTime = 21,

        /// <summary>
        /// The GetTimeResponse message to use for the utility message.
        /// </summary>
        GetTimeResponse = 22,

        /// <summary>
        /// The Reset request message to use for the utility message.
        /// </summary>
        ResetRequest = 30,


        /// <summary>
        /// The GetResetTime request message to use for the utility message.
        /// </summary>
        GetResetTime = 31,


        /// <summary>
        /// The GetResetTimeResponse message to use for the utility message.
        /// </summary>
        GetResetTimeResponse = 32,

        InitiateCodeLoad = 50,
        /// <summary>
        /// The ProgramStatusRequest message to use for thie utilitiy message
        /// </summary>
        ProgramStatusRequest = 51,

        /// <summary>
        /// The ProgramStatusResponse message to use for the utiliy message
        /// </summary>
        ProgramStatusResponse = 52,


        StopRateTasksRequest = 60,

        /// <summary>
        /// The SetupSendRequest message to use for the utility message
        /// </summary>
        SetupSendRequest = 61,

        /// <summary>
        /// The Rename message to use for the utility message.
        /// </summary>
        Rename = 70,

        /// <summary>
        /// The ChangeIP message to use for the utility message
        /// </summary>
        ChangeIP = 71,

        /// <summary>
        /// The Associate message to use for the utility message
        /// </summary>
        Associate = 72,

        /// <summary>
        /// WiFiConnection is 73, continuing the device-setting group of Rename, ChangeIP and
        /// Associate (70 to 72).
        /// </summary>
        WiFiConnection = 73,

        /// <summary>
        /// GetVersionRequest and GetVersionResponse lie far above the small values used elsewhere.
        /// The request is 3473408 and the response is one higher, 3473409, the same
        /// request/response pairing as GetTime (21) and GetTimeResponse (22). Both still fit in
        /// int.
        /// </summary>
        GetVersionRequest = 3473408,
        GetVersionResponse = 3473409,
    }
}
