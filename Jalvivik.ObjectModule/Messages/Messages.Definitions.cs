/*
 * Message action IDs, message event types and message content kinds. ActionID and EventType are
 * marked Serializable. MessageContentType is a data contract, so it carries only the members
 * tagged EnumMember, Text and Link, and it writes them by name.
 */
using System;
using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Messages
{
    [Serializable]
    public enum ActionID
    {
        Dismiss,	
        Alert,
        Exclude,
        InstallNow,
        PickATime,	
        LearnMore,
        DontShowNextTime,
        ViewScanReport,
        EnableProtection,
        AlwaysEnableProtection,	
        UrlButtonAction,
        ExitSamePID
    }

    [Serializable]
    public enum EventType
    {
        None,
        CameraDetection,
        MicrophoneDetection,
        AskUpdateTime,	
        ShowScanReport,
        NetDetector,	
        ShowEnableProtection,
        ShowTrayIPM,
        ShowModalIPM,
        IPMFullList,
        IPMProductDetails
    }

    /// <summary>
    /// Renaming Text or Link changes what DataContractSerializer writes, even though their values 0
    /// and 1 stay the same.
    /// </summary>
    [DataContract(Name = "MessageContentType")]
    public enum MessageContentType
    {
        [EnumMember]
        Text,
        [EnumMember]
        Link
    }
}
