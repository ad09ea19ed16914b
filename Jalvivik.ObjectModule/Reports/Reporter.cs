/*
 * Holds plain data types for report filters and entries, plus Reporter, whose static helpers fill
 * display fields from packets and timestamps. HistoryItem stores one history row, and its
 * highlighted strings fall back to the detected count when unset.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.Common;

using static Jalvivik.ObjectModule.AVUtils;


namespace Jalvivik.ObjectModule.Reports
{
  public class ReportFilterData
  {
    public int DurationDays;
    public string Data;
  }

  /// <summary>
  /// Adds a list of scan modes to the base filter; the list starts empty rather than null.
  /// </summary>
  public class ReportFilterData2 : ReportFilterData
  {
    public List<ScanMode> scanModes = new List<ScanMode>();
  }

  /// <summary>
  /// One counted report line, whose ScanModes list starts empty rather than null.
  /// </summary>
  public class ReportEntry
  {
    public int Count;
    public string Description;
    public string Data;
    public List<ScanMode> ScanModes = new List<ScanMode>();
  }

  public class Reporter
  {

    /// <summary>
    /// Reads the packet's ScanMode value, using an empty string when it is absent, and returns its
    /// text form from AVUtils.ScanModeAsText.
    /// </summary>
    public static String GetProducer(GenericPacket Packet)
    {
      return AVUtils.ScanModeAsText(Packet.GetValue("ScanMode", ""), false);
    }

    /// <summary>
    /// Stores both outputs of OMCommon.TimeAgoEx on the item: the text description and the decimal
    /// value string.
    /// </summary>
    public static void GetTimeAgoDescription(DateTime dt, HistoryItem item)
    {
      string d;
      item.DetectionTimeDescription = OMCommon.TimeAgoEx(dt, out d);
      item.DetectionTimeDecimalVal = d;
    }

    /// <summary>
    /// Performs the same computation as the HistoryItem overload but returns the two values through
    /// out parameters.
    /// </summary>
    public static void GetTimeAgoDescription(DateTime dt, out string description, out string decimalVal)
    {
      description = OMCommon.TimeAgoEx(dt, out decimalVal);
    }

    public class HistoryItem
    {
      private DateTime _detectionTime;
      private string _detectionTimeDescription;
      private string _detectionTimeDecimalVal;
      private string _activityDescription;
      private string _activityDescriptionHighLighted;
      private string _resolvedCountHighLighted;

      private string _producer;
      private string _channelID;

      private int _detectedCount;
      private int _upToDateCount;

      private ScanMode _scanMode;

      private bool _userPerformedActions;

      public HistoryItem()
      {
        Clear();
      }

      /// <summary>
      /// Resets every field to its default except the two highlighted strings and
      /// _scannerPerformedActions, which keep their current values.
      /// </summary>
      public void Clear()
      {
        _detectionTime = DateTime.MinValue;
        _detectionTimeDescription = String.Empty;
        _detectionTimeDecimalVal = String.Empty;
        _activityDescription = String.Empty;
        _producer = String.Empty;
        _channelID = String.Empty;
        _detectedCount = 0;
        _upToDateCount = 0;
        _scanMode = ScanMode.scanModeUnknown;
        _userPerformedActions = false;
      }

      public DateTime DetectionTime
      {
        get { return _detectionTime; }
        set { _detectionTime = value; }
      }

      public String Producer
      {
        get { return _producer; }
        set { _producer = value; }
      }

      public String ChannelID
      {
        get { return _channelID; }
        set { _channelID = value; }
      }

      public String ActivityDescription
      {
        get { return _activityDescription; }
        set { _activityDescription = value; }
      }

      public String DetectionTimeDescription
      {
        get { return _detectionTimeDescription; }
        set { _detectionTimeDescription = value; }
      }

      public int DetectedCount
      {
        get { return _detectedCount; }
        set { _detectedCount = value; }
      }

      public int UpToDateCount
      {
        get { return _upToDateCount; }
        set { _upToDateCount = value; }
      }

      public String DetectionTimeDecimalVal
      {
        get { return _detectionTimeDecimalVal; }
        set { _detectionTimeDecimalVal = value; }
      }

      public ScanMode ScanMode
      {
        get { return _scanMode; }
        set { _scanMode = value; }
      }

      public bool UserPerformedActions
      {
        get { return _userPerformedActions; }
        set { _userPerformedActions = value; }
      }

      public bool ScannerPerformedActions
      {
        set 
        {
          _scannerPerformedActions = value;   
        }
        get
        { 
            return _scannerPerformedActions; 
        }
      }

      private bool _scannerPerformedActions;


      public string ActivityDescriptionHighLighted
      {
        set 
        {
          _activityDescriptionHighLighted = value;
        }
        get
        {
          // When no value is set (null), this falls back to DetectedCount as text, so a
          // DetectedCount of 3 returns "3". Assigning null restores the fallback, but assigning an
          // empty string does not.
          return _activityDescriptionHighLighted == null ? DetectedCount.ToString() : _activityDescriptionHighLighted;
        }


      }

      public string ResolvedCountHighLighted
      {
        set
        {
          _resolvedCountHighLighted = value;

        }
        get
        {
          // When null, this falls back to DetectedCount as text, in the same way as
          // ActivityDescriptionHighLighted.
          return _resolvedCountHighLighted == null ? DetectedCount.ToString() : _resolvedCountHighLighted;
        }


      }
    }
  }
}
