/*
 * Builds usage, detection and setup telemetry events, stamps them with machine details and
 * geolocation, and posts them as a JSON array to the consumer events endpoint through
 * Web.PostElasticJWT. Product and tune-up events are queued in static lists under one lock and
 * later drained by their Submit methods, which fold entries into per-day counts and put them back
 * if the post fails. Malware, setup and stream events are built and posted in the same call.
 * OnStart should run first, because it fills the OS, CPU and version fields copied into the events
 * built here. OnStop flushes both queues and waits up to five seconds for tracked setup send
 * tasks. In dev builds each payload is also written to a temp folder before it is posted.
 */
namespace Jalvivik.Gateway.Events2
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using Jalvivik.Gateway.GeoLocation;
  using Jalvivik.Common;
  using Jalvivik.ObjectModule;
  using static Jalvivik.ObjectModule.AVUtils;
  using Jalvivik.ObjectModule.CloudEvents;
  using static Jalvivik.ObjectModule.CloudEvents.Events;
  using Jalvivik.ObjectModule.Common;
  using Jalvivik.ObjectModule.Net;
  using Jalvivik.ObjectModule.Packets.AVPackets;
  using Jalvivik.ObjectModule.Reports.Tuneup;
  using Jalvivik.ObjectModule.Web;
  using Stream = Jalvivik.ObjectModule.CloudEvents.Stream;

  /// <summary>
  /// All members are static, so one set of queues and machine fields is shared by every caller in
  /// the process, and nothing here needs an instance.
  /// </summary>
  public class EventsMgr2
  {
    /////////////////////////////////////////////////////////////////////////
    #region Localized data ///////////////////////////////////////////////////

    private static object _locker = new object();
    /// <summary>
    /// Pending product activities, each with count 1 as PushProductEvent builds them. Read and
    /// changed only under _locker. SubmitProductEvents drains it, and refills it with the same raw
    /// entries when a post fails.
    /// </summary>
    private static List<ProductActivity> _queueProductEvents = new List<ProductActivity>();
    /// <summary>
    /// Pending tune-up and vulnerability detect entries. This list is kept in step with
    /// _queueTuneupNames: both are cleared, drained and re-queued together under _locker.
    /// </summary>
    private static List<TuneupDetect> _queueTuneupEvents = new List<TuneupDetect>();
    /// <summary>
    /// Pending per-name counts for tune-up or vulnerability items. Entries arrive already grouped
    /// by name within one push, and SubmitTuneupEvents groups them again across pushes.
    /// </summary>
    private static List<TuneupName> _queueTuneupNames = new List<TuneupName>();
    /// <summary>
    /// Filled once by OnStart from the PROCESSOR_ARCHITECTURE variable. Events built before OnStart
    /// runs carry the empty string.
    /// </summary>
    private static string _cpuArchitectore = "";
    /// <summary>
    /// Set by OnStart from the OS lookup, with "Unknown" used when the lookup yields nothing.
    /// </summary>
    private static string _os = "";
    /// <summary>
    /// File version of the running executable, set by OnStart.
    /// </summary>
    private static string _version = "";
    /// <summary>
    /// Read once when the class initializes. The queued and malware events replace an empty value
    /// with "Unknown". Setup and stream events take the caller's lang argument instead.
    /// </summary>
    private static string _lang = LangHelper.GetInstalledLanguge();
    /// <summary>
    /// Set to true by OnStop after both queues have been flushed.
    /// </summary>
    private static bool _stopped = false;
    /// <summary>
    /// Toggled by OnSuspend and OnResume.
    /// </summary>
    private static bool _suspended = false;
    /// <summary>
    /// Send tasks started by the asynchronous path of SubmitSetupEvents. Only these tasks are what
    /// OnStop waits on. Background submits started elsewhere in this class are not tracked here.
    /// </summary>
    private static List<Task> _tasks = new List<Task>();

    #endregion Localized Data

    /////////////////////////////////////////////////////////////////////////
    #region Class Interface //////////////////////////////////////////////////

    /////////////////////////////////////////////////////////////////////////
    private static void Process()
    {
      // Declared outside the try so the catch can log the raw text that failed to parse.
      string data = "";
      try
      {
        // Loads a stored payload file of the kind the dev-build branches below write: a JSON array
        // of mixed event objects.
        data = File.ReadAllText(@"C:\Program Files\NordeVik\Suite\Databases\Events\Malwares\malwares_637775114780459522.json");
        var sr = new StringReader(data);
        var reader = new JsonTextReader(sr);
        reader.DateParseHandling = DateParseHandling.None;

        // JArray.Parse requires a top-level JSON array. Any other shape throws, and the catch
        // below logs it.
        JArray array = JArray.Parse( data );
        foreach( var json in array )
        {
          // The numeric type field written by the builders in this class, as (int)eventType, is
          // what selects the class to deserialize into.
          var t = json[ "type" ];
          // An entry with no type field is logged and skipped. The remaining entries are still
          // processed.
          if( t == null )
          {
            Logger.Instance.Error( "EventsMgr2 Process - Type field is missing, json:" + data );
            continue;
          }
          // A non-numeric type makes Convert.ToInt32 throw. That abandons the whole array through
          // the outer catch, not just this entry.
          eventType type = (eventType)Convert.ToInt32( t.ToString() );
          switch( type )
          {
            case eventType.MalwareDetect:
              var md = json.ToObject<MalwareDetect>();
              break;
            case eventType.ProductActivity:
              var activity = json.ToObject<ProductActivity>();
              break;
            case eventType.MalwareNames:
              var malname = json.ToObject<MalwareName>();
              break;
            case eventType.TuneupDetect:
              var tud = json.ToObject<TuneupDetect>();
              break;
            case eventType.TuneupNames:
              var tuneupNames = json.ToObject<TuneupName>();
              break;
            // Vulnerability names map to TuneupName, matching PushTuneupEvent, which stores
            // vulnerability names as TuneupName objects with the VulnerabilityNames type.
            case eventType.VulnerabilityNames:
              var vulnerabilityNames = json.ToObject<TuneupName>();
              break;
            case eventType.Stream:
              var str = json.ToObject<Stream>();
              break;
            // A number with no matching case is logged, and the loop moves on to the next entry.
            default:
              Logger.Instance.Error( string.Format( "EventsMgr2 Process - Unsupported event type:{0}", type ) );
              break;
          }
        }
      }
      catch( Exception ex )
      {
        // The log line includes the entire file text, which can be large.
        Logger.Instance.Error( "EventsMgr2 Process - Error:" + ex.Message + " parsing:" + data );
      }
    }

    /// <summary>
    /// Discards pending product activities without posting them. It always returns true.
    /// </summary>
    public static bool CleanProductEvents()
    {
      lock( _locker )
      {
        _queueProductEvents.Clear();
      }
      return true;
    }

    /// <summary>
    /// Clears detects and names together so the two tune-up queues never fall out of step.
    /// </summary>
    public static bool CleanTuneupEvents()
    {
      lock( _locker )
      {
        _queueTuneupEvents.Clear();
        _queueTuneupNames.Clear();
      }
      return true;
    }

    #region Virtual Interface //////////////////////////////////////////////////
    /////////////////////////////////////////////////////////////////////////
    public static bool OnStart( object privateData = null )
    {
      GlobalVar.UNREFERENCED_PARAMETER( _stopped );
      GlobalVar.UNREFERENCED_PARAMETER( _suspended );

      // The second out value is discarded. Only the OS caption is kept.
      CommonHelper.GetOSVersionAndCaption( out _os, out var sp );
      if( string.IsNullOrEmpty( _os ) )
      {
        _os = "Unknown";
      }
      // Fills the field only while it is empty, so a repeated OnStart keeps the first value found.
      if( string.IsNullOrEmpty( _cpuArchitectore ) )
      {
        // Environment.GetEnvironmentVariable returns null when the variable is not set. In that
        // case events carry a null architecture.
        _cpuArchitectore = Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" );
      }
      // Re-read on every OnStart call, unlike the CPU architecture.
      _version = CommonHelper.GetFileVersion( CommonHelper.GetSelfName(), false );
      return true;
    }

    /////////////////////////////////////////////////////////////////////////
    public static bool OnStop( List<Thread> threads, List<Task> tasks )
    {
      // Both queues are posted synchronously before shutdown. If a post fails, its entries go back
      // into the in-memory queue.
      SubmitProductEvents();
      SubmitTuneupEvents();

      _stopped = true;

      List<Task> _tasksInternal = null;

      // The task list is copied under the lock and waited on outside it. SubmitSetupEvents takes
      // the same lock to add and start tasks, so waiting while holding it would block those
      // callers for up to the full timeout.
      lock( _locker )
      {
        // With _tasks null, the ?. yields a null count, the comparison is false, and no wait
        // happens.
        if( _tasks?.Count > 0 )
        {
          _tasksInternal = new List<Task>( _tasks );
        }
      }
      if( _tasksInternal != null )
      {
        Logger.Instance.Warn( string.Format( "EventMgr OnStop - Waiting on {0} tasks to complete...", _tasksInternal.Count ) );
        // Returns false if any task is still running after 5000 ms. The result is only logged, and
        // OnStop returns true either way.
        var res = Task.WaitAll( _tasksInternal.ToArray(), 5000 );
        Logger.Instance.Warn( string.Format( "EventMgr OnStop - Task.WaitAll result:{0}", res ) );
      }
      return true;
    }

    /////////////////////////////////////////////////////////////////////////
    public static bool OnResume()
    {
      // Clears the flag that OnSuspend sets.
      _suspended = false;
      return true;
    }

    /////////////////////////////////////////////////////////////////////////
    public static bool OnSuspend()
    {
      // Only records the state. Queueing and submitting continue as before.
      _suspended = true;
      return true;
    }
    #endregion Virtual Interface

    /// <summary>
    /// Returns the detection ids the caller may treat as handled. On a successful post that is
    /// every accepted id plus the skipped ones. When only skipped ids exist, it returns those
    /// without posting. When the post fails or an exception is thrown before it, the list is empty.
    /// </summary>
    public static List<string> SubmitMalwareEvents( List<string> events )
    {
      List<string> processed_events = new List<string>();
      var evs = new List<AVMalwareDetectPacket>();
      var skipped_events = new List<string>();

      // Computed once and used only as part of the grouping key. Because it is the same for every
      // packet, it never splits a group.
      var prodName = OMCommon.ProductTypeToProductName( ProductType.SuiteProduct, "Unknown" );

      AVMalwareDetectPacket e = null;
      try
      {
        foreach( var json in events )
        {
          // Entries for which GetPacketEx yields null are neither posted nor returned, so the
          // caller sees them as unprocessed.
          e = AVMalwareDetectPacket.GetPacketEx( json );
          if( e == null )
          {
            continue;
          }

          // These detections are dropped from the post, but their ids are still returned as
          // handled. This happens directly when nothing else is left, and after a successful post
          // otherwise.
          if( ( e.ScanMode == ScanMode.scanModeAntiRootkit ) && ( e.CategoryID == MalwareCategory.CategoryUnknown ) )// Unknown malware detected in AntiRootkit scan (these must be archives)
          {
            skipped_events.Add( e.DetectionID );
            continue;
          }
          // Remediation-file detections get the plugin category, so all of them group under one
          // category regardless of their original value.
          if( e.ScanMode == ScanMode.scanModeRemediationFile )
          {
            e.Category = GlobalVar.MALWARE_PLUGIN_MALWARENAME;
          }
          evs.Add( e );
        }
        // Example: three input strings, all skipped, produce no post and return the three skipped
        // ids.
        if( ( evs.Count == 0 ) && ( skipped_events.Count > 0 ) )
        {
          Logger.Instance.Trace( string.Format( "EventsMgr2 SubmitMalwareEvents - There are zero detectList items and {0} skipped items", skipped_events.Count ) );
          return skipped_events;
        }

        // Packets are grouped by UTC calendar day, scan mode and category. Example: two detections
        // on the same day with the same mode and category, reporting 2 and 3 malwares, become one
        // MalwareDetect with count 5 and timeUtc at that day's midnight.
        var detectList = ( from m in evs
                           group m by new
                           {
                             m.DetectionUTCTime.Day,
                             m.DetectionUTCTime.Month,
                             m.DetectionUTCTime.Year,
                             m.ScanMode,
                             m.Category,
                             productName = prodName,
                             lang = _lang
                           } into grpReq
                           select new MalwareDetect()
                           {
                             type = (int)eventType.MalwareDetect,
                             timeUtc = new DateTime( grpReq.Key.Year, grpReq.Key.Month, grpReq.Key.Day ),
                             expirationTimeUtc = DateTime.MaxValue,
                             platform = Platform.Windows.ToString(),
                             cpuArchitecture = _cpuArchitectore,
                             os = _os,
                             version = _version,
                             lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                             country = GeoLocationMgr.Country,
                             state = GeoLocationMgr.State,
                             productName = OMCommon.ProductTypeToProductName( ProductType.SuiteProduct, "Unknown" ),
                             devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                             category = grpReq.Key.Category,
                             scanMode = grpReq.Key.ScanMode.ToString(),
                             count = grpReq.Sum( x => x.MalwaresDetected )
                           } ).ToList();
        // A second, independent aggregation by day and malware name, ignoring scan mode. Each
        // packet therefore contributes to both lists. This query is not materialized, so Count()
        // and AddRange each enumerate it and build the objects again.
        var nameList = ( from m in evs
                         group m by new { m.DetectionUTCTime.Day, m.DetectionUTCTime.Month, m.DetectionUTCTime.Year, m.Name } into grpReq
                         select new MalwareName()
                         {
                           type = (int)eventType.MalwareNames,
                           timeUtc = new DateTime( grpReq.Key.Year, grpReq.Key.Month, grpReq.Key.Day ),
                           expirationTimeUtc = DateTime.MaxValue,
                           platform = Platform.Windows.ToString(),
                           cpuArchitecture = _cpuArchitectore,
                           os = _os,
                           version = _version,
                           lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                           country = GeoLocationMgr.Country,
                           state = GeoLocationMgr.State,
                           productName = OMCommon.ProductTypeToProductName( ProductType.SuiteProduct, "Unknown" ),
                           devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                           name = grpReq.Key.Name,
                           count = grpReq.Sum( x => x.MalwaresDetected )
                         } );

        // Detect and name entries are posted in one mixed array. The type field on each object
        // tells them apart.
        List<object> all = new List<object>();
        if( ( detectList != null ) && ( detectList.Count() > 0 ) )
        {
          all.AddRange( detectList );
        }
        if( ( nameList != null ) && ( nameList.Count() > 0 ) )
        {
          all.AddRange( nameList );
        }
        if( all.Count > 0 )
        {
          var strJson = NewtonsoftHelper.SerializesObject( all );
          if( GlobalVar.bDevBuild )
          {
            // Ticks in the file name keep successive dev dumps distinct. A failure to create the
            // folder is swallowed, but a failure in WriteAllText throws to the catch and skips the
            // post.
            var file = Path.Combine( Directories.GetStoredDataTempFolder(), "Events", "Malwares", "malwares_" + DateTime.Now.Ticks + ".json" );
            try
            {
              Directory.CreateDirectory( Path.GetDirectoryName( file ) );
            }
            catch
            {
            }
            File.WriteAllText( file, strJson );
          }
          // A single post carries every aggregated entry, so it either succeeds or fails as a
          // whole.
          var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
          Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, string.Format( "EventsMgr2 SubmitMalwareEvents - {0} events submitted", all.Count ) );
          if( res.IsSuccess )
          {
            // Every accepted packet id is reported, including ids whose packets were merged into
            // shared groups.
            processed_events.AddRange( evs.Select( x => x.DetectionID ).ToList() );
            if( skipped_events.Count > 0 )
            {
              Logger.Instance.Trace( string.Format( "EventsMgr2 SubmitMalwareEvents - Adding {0} skipped items to {1} reported items", skipped_events.Count, processed_events.Count ) );
              processed_events.AddRange( skipped_events );
            }
          }
        }
        else
        {
          Logger.Instance.Error( "EventsMgr2 SubmitMalwareEvents - zero items to submit after aggregation" );
        }
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( "EventsMgr2 SubmitMalwareEvents Error:" + ex.Message );
      }
      return processed_events;
    }

    public static bool PushTuneupEvent( ProductType productType, EventComponentID eventComponentID, EventFeatureID featureID, string activityID, string category, string val, bool vulnerability, List<TuneupReporter.TuneupItemID> names, bool flush = false )
    {
      try
      {
        // Logged before validation, so calls that later fail still leave a trace.
        Logger.Instance.Trace( string.Format( "EventsMgr2 PushTuneupEvent:{0}-{1}-{2}:{3}:Val:{4}", productType, eventComponentID, featureID, activityID, val ) );

        var nowUTC = DateTime.UtcNow;

        var detectList = new TuneupDetect();
        // The type starts as a names type, not TuneupDetect. SubmitTuneupEvents groups by this
        // type, so vulnerability and tune-up entries stay in separate groups even though both are
        // emitted as TuneupDetect.
        detectList.type = vulnerability ? (int)eventType.VulnerabilityNames : (int)eventType.TuneupNames;
        // A non-numeric val throws. The catch returns false and nothing is queued. Convert.ToInt32
        // turns a null string into 0.
        detectList.count = Convert.ToInt32( val );
        detectList.expirationTimeUtc = DateTime.MaxValue;
        detectList.country = GeoLocationMgr.Country;
        detectList.state = GeoLocationMgr.State;
        detectList.platform = Platform.Windows.ToString();
        detectList.cpuArchitecture = _cpuArchitectore;
        detectList.os = _os;
        detectList.version = _version;
        detectList.lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown";
        detectList.productName = OMCommon.ProductTypeToProductName( productType, "Unknown" );
        detectList.devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild;
        // Truncated to UTC midnight so that pushes on the same day merge when submitted.
        detectList.timeUtc = new DateTime( nowUTC.Year, nowUTC.Month, nowUTC.Day );
        // The activity id is carried in the scanMode field and becomes part of the detect grouping
        // key.
        detectList.scanMode = activityID;
        detectList.category = category;

        var nameList = new List<TuneupName>();
        if( ( names != null ) && ( names.Count > 0 ) )
        {
          // Names are merged within this call only. Example: a(1), b(2), a(3) become a:4 and b:2.
          // These entries always carry the suite product name, whatever productType was passed.
          nameList = ( from m in names
                       group m by new { m.name } into grpReq
                       select new TuneupName()
                       {
                         type = vulnerability ? (int)eventType.VulnerabilityNames : (int)eventType.TuneupNames,
                         timeUtc = new DateTime( nowUTC.Year, nowUTC.Month, nowUTC.Day ),
                         expirationTimeUtc = DateTime.MaxValue,
                         platform = Platform.Windows.ToString(),
                         cpuArchitecture = _cpuArchitectore,
                         os = _os,
                         version = _version,
                         lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                         country = GeoLocationMgr.Country,
                         state = GeoLocationMgr.State,
                         productName = OMCommon.ProductTypeToProductName( ProductType.SuiteProduct, "Unknown" ),
                         devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                         name = grpReq.Key.name,
                         count = grpReq.Sum( x => x.count )
                       } ).ToList();
        }
        // Both queues are updated under one lock, so a concurrent SubmitTuneupEvents sees a detect
        // entry together with its names.
        lock( _locker )
        {
          _queueTuneupEvents.Add( detectList );
          if( ( nameList != null ) && ( nameList.Count() > 0 ) )
          {
            _queueTuneupNames.AddRange( nameList );
          }
        }

        // In dev builds, every push triggers a submit even without flush.
        if( ( flush == true ) || GlobalVar.bDevBuild )
        {
          if( GlobalVar.bDevBuild )// Sleep until files gets in folder
          {
            Thread.Sleep( 2 );
          }

          // The submit runs on the thread pool and its result is not observed. The task is not
          // added to _tasks, so OnStop does not wait for it.
          new Task( () =>
          {
            SubmitTuneupEvents();
          } ).Start();
        }
        // True means the event was queued, not that it was posted.
        return true;
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( string.Format( "EventsMgr2 PushTuneupEvent: featureID:{0}, activityID:{1}, Vak:{2}, Error:{3}", featureID, activityID, val, ex.Message ) );
      }
      return false;
    }

    public static bool SubmitTuneupEvents()
    {
      try
      {
        List<TuneupDetect> _queueTuneupEventsInternal = null;
        List<TuneupName> _queueTuneupNamesInternal = null;

        lock( _locker )
        {
          // Returns true without posting when no detect entries are pending, even if names are
          // queued. Those names stay for a later call.
          if( _queueTuneupEvents?.Count == 0 )
          {
            return true;
          }

          // The queues are copied and cleared under the lock, so the slow aggregation and post run
          // without it and new pushes go into the emptied lists.
          _queueTuneupEventsInternal = new List<TuneupDetect>( _queueTuneupEvents );
          _queueTuneupNamesInternal = new List<TuneupName>( _queueTuneupNames );
          _queueTuneupEvents.Clear();
          _queueTuneupNames.Clear();
        }

        // Example: two same-day pushes with the same type, activity, category and product, with
        // values 3 and 4, become one TuneupDetect with count 7.
        var detectList = ( from m in _queueTuneupEventsInternal
                           group m by new
                           {
                             m.timeUtc.Day,
                             m.timeUtc.Month,
                             m.timeUtc.Year,
                             m.type,
                             m.scanMode,
                             m.category,
                             productName = m.productName
                           } into grpReq
                           select new TuneupDetect()
                           {
                             type = (int)eventType.TuneupDetect,
                             timeUtc = new DateTime( grpReq.Key.Year, grpReq.Key.Month, grpReq.Key.Day ),
                             expirationTimeUtc = DateTime.MaxValue,
                             platform = Platform.Windows.ToString(),
                             cpuArchitecture = _cpuArchitectore,
                             os = _os,
                             version = _version,
                             lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                             country = GeoLocationMgr.Country,
                             state = GeoLocationMgr.State,
                             productName = grpReq.Key.productName,
                             devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                             scanMode = grpReq.Key.scanMode.ToString(),
                             category = grpReq.Key.category,
                             count = grpReq.Sum( x => x.count )
                           } ).ToList();
        // Names keep their original type, so vulnerability names remain VulnerabilityNames after
        // merging.
        var nameList = ( from m in _queueTuneupNamesInternal
                         group m by new { m.timeUtc.Day, m.timeUtc.Month, m.timeUtc.Year, m.type, m.productName, m.name } into grpReq
                         select new TuneupName()
                         {
                           type = grpReq.Key.type,
                           timeUtc = new DateTime( grpReq.Key.Year, grpReq.Key.Month, grpReq.Key.Day ),
                           expirationTimeUtc = DateTime.MaxValue,
                           lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                           platform = Platform.Windows.ToString(),
                           cpuArchitecture = _cpuArchitectore,
                           os = _os,
                           version = _version,
                           country = GeoLocationMgr.Country,
                           state = GeoLocationMgr.State,
                           productName = OMCommon.ProductTypeToProductName( ProductType.SuiteProduct, "Unknown" ),
                           devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                           name = grpReq.Key.name,
                           count = grpReq.Sum( x => x.count )
                         } ).ToList();

        List<object> all = new List<object>();
        if( ( detectList != null ) && ( detectList.Count() > 0 ) )
        {
          all.AddRange( detectList );
        }
        if( ( nameList != null ) && ( nameList.Count() > 0 ) )
        {
          all.AddRange( nameList );
        }
        if( all.Count > 0 )
        {
          var strJson = NewtonsoftHelper.SerializesObject( all );
          if( GlobalVar.bDevBuild )
          {
            var file = Path.Combine( Directories.GetStoredDataTempFolder(), "Events", "Tuneup", "event_" + DateTime.Now.Ticks + ".json" );
            try
            {
              Directory.CreateDirectory( Path.GetDirectoryName( file ) );
            }
            catch
            {
            }
            File.WriteAllText( file, strJson );
          }
          var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
          // The logged count covers detect entries only, not names.
          Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, string.Format( "SubmitTuneupEvents - {0} events submitted", detectList.Count ) );
          // On failure, the raw detect copies and the already merged name entries are put back.
          // Both still carry day, type, product and name, so the next submit groups them correctly
          // with newer pushes.
          if( res.IsSuccess == false )
          {
            lock( _locker )
            {
              if( detectList != null && detectList.Count() > 0 )
              {
                _queueTuneupEvents.AddRange( _queueTuneupEventsInternal );
              }
              if( ( nameList != null ) && ( nameList.Count() > 0 ) )
              {
                _queueTuneupNames.AddRange( nameList );
              }
            }
            Logger.Instance.Warn( string.Format( "EventsMgr2 SubmitTuneupEvents: {0} were re-queued", _queueTuneupEventsInternal.Count ) );
          }
          // Reports the post outcome. Exceptions fall through to false.
          return res.IsSuccess;
        }
        Logger.Instance.Error( "EventsMgr2 SubmitTuneupEvents - zero items to submit after aggregation" );
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( "EventsMgr2 SubmitTuneupEvents Error:" + ex.Message );
      }
      return false;
    }

    public static bool PushProductEvent( ProductType productType, EventComponentID eventComponentID, EventFeatureID featureID, string activityID, bool flush = false )
    {
      try
      {
        Logger.Instance.Trace( string.Format( "EventsMgr2 PushProductEvent:{0}-{1}-{2}:{3}", productType, eventComponentID, featureID, activityID ) );
        // An empty activity id is rejected before anything is queued. PushProductEvents folds this
        // false into its result.
        if( string.IsNullOrEmpty( activityID ) )
          return false;
        DateTime nowUTC = DateTime.UtcNow;

        // Each push is one occurrence with count 1, stamped with the UTC day so same-day pushes
        // merge.
        var info = new ProductActivity
        {
          type = (int)eventType.ProductActivity,
          count = 1,
          timeUtc = new DateTime( nowUTC.Year, nowUTC.Month, nowUTC.Day ),
          expirationTimeUtc = DateTime.MaxValue,
          country = GeoLocationMgr.Country,
          state = GeoLocationMgr.State,
          productName = OMCommon.ProductTypeToProductName( productType, "Unknown" ),
          devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
          lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
          platform = Platform.Windows.ToString(),
          cpuArchitecture = _cpuArchitectore,
          os = _os,
          version = _version,
          componentId = eventComponentID.ToString(),
          featureId = featureID.ToString(),
          activityId = activityID
        };
        // Only the list append needs the lock. The event itself is built outside it.
        lock( _locker )
        {
          _queueProductEvents.Add( info );
        }
        if( ( flush == true ) || GlobalVar.bDevBuild || GlobalVar.bDevBuild )
        {
          if( GlobalVar.bDevBuild )// Sleep until files gets in folder
          {
            Thread.Sleep( 2 );
          }

          // The task is not tracked in _tasks, so OnStop flushes the queue itself rather than
          // waiting on it.
          new Task( () =>
          {
            SubmitProductEvents();
          } ).Start();
        }
        return true;
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( string.Format( "EventsMgr2 PushProductEvent: featureID:{0}, activityID:{1}, Error:{2}", featureID, activityID, ex.Message ) );
      }
      return false;
    }

    /// <summary>
    /// Queues one count-1 activity per id through PushProductEvent; flush submits once after all
    /// are queued. Returns false if any id was not queued.
    /// </summary>
    public static bool PushProductEvents( ProductType productType, EventComponentID eventComponentID, EventFeatureID featureID, List<string> activityIDs, bool flush = false )
    {
      // Starting at true makes an empty or null id list return true.
      bool ret = true;
      foreach( var activityID in activityIDs ?? new List<string>() )
      {
        // Each id is queued without flushing, so at most one background submit follows.
        ret &= PushProductEvent( productType, eventComponentID, featureID, activityID, false );
      }
      if( flush )
      {
        new Task( () =>
        {
          SubmitProductEvents();
        } ).Start();
      }
      return ret;
    }

    /////////////////////////////////////////////////////////////////////////
    public static bool SubmitProductEvents()
    {
      try
      {
        List<ProductActivity> _queueProductEventsInternal = null;

        lock( _locker )
        {
          // An empty queue returns true with no network call.
          if( _queueProductEvents?.Count == 0 )
          {
            return true;
          }

          // The pending list is taken under the lock, and posting happens after it is released.
          _queueProductEventsInternal = new List<ProductActivity>( _queueProductEvents );
          _queueProductEvents.Clear();
        }

        // Example: three same-day pushes of one component, feature, activity and product become
        // one entry with count 3. A different product name stays a separate entry.
        List<ProductActivity> grp = ( from m in _queueProductEventsInternal
                                      group m by new
                                      {
                                        m.timeUtc.Day,
                                        m.timeUtc.Month,
                                        m.timeUtc.Year,
                                        m.componentId,
                                        m.featureId,
                                        m.activityId,
                                        m.productName
                                      } into grpReq
                                      select new ProductActivity()
                                      {
                                        type = (int)eventType.ProductActivity,
                                        componentId = grpReq.Key.componentId,
                                        featureId = grpReq.Key.featureId,
                                        activityId = grpReq.Key.activityId,
                                        timeUtc = new DateTime( grpReq.Key.Year, grpReq.Key.Month, grpReq.Key.Day ),
                                        expirationTimeUtc = DateTime.MaxValue,
                                        platform = Platform.Windows.ToString(),
                                        cpuArchitecture = _cpuArchitectore,
                                        os = _os,
                                        version = _version,
                                        lang = !string.IsNullOrEmpty( _lang ) ? _lang : "Unknown",
                                        country = GeoLocationMgr.Country,
                                        state = GeoLocationMgr.State,
                                        productName = grpReq.Key.productName,
                                        devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                                        count = grpReq.Sum( x => x.count )
                                      } ).ToList();

        if( ( grp != null ) && ( grp.Count() == 0 ) )
        {
          Logger.Instance.Error( "EventsMgr2 SubmitProductEvents - zero items to submit after aggregation" );
          return false;
        }
        // The aggregated list is serialized as a single JSON array.
        var strJson = NewtonsoftHelper.SerializesObject( grp );
        if( GlobalVar.bDevBuild )
        {
          // Dev builds keep a copy of the payload under the ProductActivities temp subfolder.
          var file = Path.Combine( Directories.GetStoredDataTempFolder(), "Events", "ProductActivities", "event_" + DateTime.Now.Ticks + ".json" );
          try
          {
            Directory.CreateDirectory( Path.GetDirectoryName( file ) );
          }
          catch
          {
          }
          File.WriteAllText( file, strJson );
        }
        var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
        Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, string.Format( "EventsMgr2 SubmitProductEvents - {0} events submitted", grp.Count ) );
        if( res.IsSuccess == false )
        {
          // There was an error, requeue not submittted events
          lock( _locker )
          {
            // The raw count-1 entries are put back, not the aggregated ones. The next submit
            // re-aggregates them together with anything pushed in the meantime.
            _queueProductEvents.AddRange( _queueProductEventsInternal );
          }
          Logger.Instance.Warn( string.Format( "EventsMgr2 SubmitProductEvents: {0} were re-queued", _queueProductEventsInternal.Count ) );
        }
        return res.IsSuccess;
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( "EventsMgr2 SubmitProductEvents Error:" + ex.Message );
      }
      return false;
    }

    public static bool SubmitSetupEvent( EventComponentID eventComponentID, EventFeatureID featureID, string activityID, string productName, string lang, bool sync, bool sendStreamEvent, int streamEventExpirationExpirationHours )
    {
      // A new one-element list is passed, so the empty-entry removal in SubmitSetupEvents cannot
      // touch caller data.
      return SubmitSetupEvents( eventComponentID, featureID, new List<string>() { activityID }, productName, lang, sync, sendStreamEvent, streamEventExpirationExpirationHours );
    }

    public static bool SubmitSetupEvents( EventComponentID eventComponentID, EventFeatureID featureID, List<string> activityIDs, string productName, string lang, bool sync, bool sendStreamEvent, int streamEventExpirationExpirationHours )
    {
      // Declared outside the try so the catch can log which ids were involved.
      var track_applicationInstall = "";
      try
      {
        // Nothing to send counts as success.
        if( activityIDs == null || activityIDs.Count == 0 )
          return true;
        // RemoveAll changes the list the caller passed in.
        activityIDs.RemoveAll( x => string.IsNullOrEmpty( x ) );
        if( activityIDs == null || activityIDs.Count == 0 )
          return true;
        track_applicationInstall = NewtonsoftHelper.SerializesObject( activityIDs );
        Logger.Instance.Trace( string.Format( "EventsMgr2 SubmitSetupEvents:{0}-{1}-{2}:{3}", productName, eventComponentID, featureID, track_applicationInstall ) );

        // The node id is resolved only when stream events are requested. It comes from
        // GlobalVar.ProductID, then from the registry, and falls back to "Unknown".
        var nodeId = "";
        if( sendStreamEvent )
        {
          if( !string.IsNullOrEmpty( GlobalVar.ProductID ) )
          {
            nodeId = GlobalVar.ProductID;
          }
          else
          {
            nodeId = RegHelper.GetValue( GlobalVar.ProductRootKey, GlobalVar.ProductIDRegVal, "" );
            if( string.IsNullOrEmpty( nodeId ) )
              nodeId = "Unknown";
          }
        }

        DateTime nowUTC = DateTime.UtcNow;

        // Setup events are not queued or aggregated. Each id becomes its own entry with count 1,
        // using the caller's product name and lang rather than _lang.
        var detectList = new List<ProductActivity>();
        var streamList = new List<Stream>();

        foreach( var activityID in activityIDs )
        {
          if( !string.IsNullOrEmpty( activityID ) )
          {
            detectList.Add( new ProductActivity
            {
              type = (int)eventType.ProductActivity,
              count = 1,
              timeUtc = new DateTime( nowUTC.Year, nowUTC.Month, nowUTC.Day ),
              expirationTimeUtc = DateTime.MaxValue,
              country = GeoLocationMgr.Country,
              state = GeoLocationMgr.State,
              productName = productName,
              devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
              platform = Platform.Windows.ToString(),
              cpuArchitecture = _cpuArchitectore,
              os = _os,
              version = _version,
              lang = lang,
              componentId = eventComponentID.ToString(),
              featureId = featureID.ToString(),
              activityId = activityID
            } );
            if( sendStreamEvent )
            {
              // Stream entries keep the full timestamp, not the day, and carry the node id.
              streamList.Add( new Stream
              {
                type = (int)eventType.Stream,
                count = 1,
                timeUtc = nowUTC,
                expirationTimeUtc = ( streamEventExpirationExpirationHours == -1 ) ? DateTime.MaxValue : nowUTC.AddHours( streamEventExpirationExpirationHours ),
                country = GeoLocationMgr.Country,
                state = GeoLocationMgr.State,
                productName = productName,
                devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
                platform = Platform.Windows.ToString(),
                cpuArchitecture = _cpuArchitectore,
                os = _os,
                version = _version,
                lang = lang,
                componentId = eventComponentID.ToString(),
                featureId = featureID.ToString(),
                activityId = activityID,
                nodeId = nodeId
              } );
            }
          }
        }

        var all = new List<object>();
        if( detectList.Count > 0 )
        {
          all.AddRange( detectList );
        }
        if( streamList.Count > 0 )
        {
          all.AddRange( streamList );
        }

        if( all.Count > 0 )
        {
          var strJson = NewtonsoftHelper.SerializesObject( all );
          if( GlobalVar.bDevBuild )
          {
            var file = Path.Combine( Directories.GetStoredDataTempFolder(), "Events", "Setup", "event_" + DateTime.Now.Ticks + ".json" );
            try
            {
              Directory.CreateDirectory( Path.GetDirectoryName( file ) );
            }
            catch
            {
            }
            File.WriteAllText( file, strJson );

            // Pauses 2 ms after the dev dump, matching the other dev-build paths.
            Thread.Sleep( 2 );
          }//if( GlobalVar.bDevBuild )

          // The synchronous path posts on the caller's thread and returns the post result.
          if( sync )
          {
            var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
            Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, "EventsMgr2 SubmitSetupEvent - event submitted" );
            return res.IsSuccess;
          }

          // The task is created unstarted, then added and started inside the same lock. OnStop's
          // snapshot can then never hold an unstarted task, which Task.WaitAll would wait on until
          // the timeout.
          var sendTask = new Task( () =>
          {
            var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
            Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, "EventsMgr2 SubmitSetupEvent - event submitted" );
          } );
          lock( _locker )
          {
            _tasks.Add( sendTask );
            sendTask.Start();
          }
        }
        else
        {
          Logger.Instance.Error( "EventsMgr2 SubmitSetupEvent - zero items to submit" );
        }
        // On the asynchronous path this returns true before the post outcome is known.
        return true;
      }
      catch( Exception ex )
      {
        // Logs the serialized id list rather than a single activity.
        Logger.Instance.Error( string.Format( "EventsMgr2 SubmitSetupEvent: featureID:{0}, activityID:{1}, Error:{2}", featureID, track_applicationInstall, ex.Message ) );
      }
      return false;
    }

    /////////////////////////////////////////////////////////////////////////
    public static bool SubmitStreamEvents( EventComponentID eventComponentID, EventFeatureID featureID, List<string> activityIDs, string productName, string lang, int expirationInHours, bool sync )
    {
      // Serialized before the try so the catch can include the ids in its log line.
      var track_applicationInstall = NewtonsoftHelper.SerializesObject( activityIDs );
      try
      {
        Logger.Instance.Trace( string.Format( "EventsMgr2 SubmitStreamEvents:{0}-{1}-{2}:{3}", productName, eventComponentID, featureID, track_applicationInstall ) );

        // Unlike SubmitSetupEvents, the node id is always resolved here.
        string nodeId;
        if( !string.IsNullOrEmpty( GlobalVar.ProductID ) )
        {
          nodeId = GlobalVar.ProductID;
        }
        else
        {
          nodeId = RegHelper.GetValue( GlobalVar.ProductRootKey, GlobalVar.ProductIDRegVal, "" );
          if( string.IsNullOrEmpty( nodeId ) )
            nodeId = "Unknown";
        }

        DateTime nowUTC = DateTime.UtcNow;
        var streamList = new List<Stream>();
        // Empty ids are not filtered here. A null list throws on enumeration, and the catch turns
        // that into false.
        foreach( var activityID in activityIDs )
        {
          streamList.Add( new Stream
          {
            type = (int)eventType.Stream,
            count = 1,
            timeUtc = nowUTC,
            expirationTimeUtc = ( expirationInHours == -1 ) ? DateTime.MaxValue : nowUTC.AddHours( expirationInHours ),
            country = GeoLocationMgr.Country,
            state = GeoLocationMgr.State,
            productName = productName,
            devEvent = LocalConfig.Instance.DebugEnv || GlobalVar.bDevBuild,
            platform = Platform.Windows.ToString(),
            cpuArchitecture = _cpuArchitectore,
            os = _os,
            version = _version,
            lang = lang,
            componentId = eventComponentID.ToString(),
            featureId = featureID.ToString(),
            activityId = activityID,
            nodeId = nodeId
          } );
        }

        // An empty id list returns false here, whereas SubmitSetupEvents treats an empty list as
        // success.
        if( streamList.Count == 0 )
        {
          Logger.Instance.Error( string.Format( "EventsMgr2 SubmitStreamEvents:{0}-{1}-{2}:{3} - No Evetns to submit", productName, eventComponentID, featureID, track_applicationInstall ), false );
          return false;
        }

        var strJson = NewtonsoftHelper.SerializesObject( streamList );
        // Dev builds keep a copy under the Stream temp subfolder, then pause 2 ms.
        if( GlobalVar.bDevBuild )
        {
          var file = Path.Combine( Directories.GetStoredDataTempFolder(), "Events", "Stream", "event_" + DateTime.Now.Ticks + ".json" );
          try
          {
            Directory.CreateDirectory( Path.GetDirectoryName( file ) );
          }
          catch
          {
          }
          File.WriteAllText( file, strJson );
          Thread.Sleep( 2 );
        }

        // The synchronous path returns the real post result to the caller.
        if( sync )
        {
          var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
          Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, "EventsMgr2 SubmitStreamEvents - event submitted" );
          return res.IsSuccess;
        }
        // This task is not added to _tasks, so OnStop does not wait for it.
        new Task( () =>
        {
          var res = Web.PostElasticJWT( URLs.consumerEventsJWT, strJson, "", true, null, false, "text/plain" );
          Logger.Instance.Write( res.IsSuccess ? LogTag.ImportantInfo : LogTag.Error, "EventsMgr2 SubmitStreamEvents - event submitted" );
        } ).Start();

        return true;
      }
      catch( Exception ex )
      {
        Logger.Instance.Error( string.Format( "EventsMgr2 SubmitStreamEvents:{0}-{1}-{2}:{3} - Error:{4}", productName, eventComponentID, featureID, track_applicationInstall, ex.Message ) );
      }
      return false;
    }

    public static bool SubmitStreamEvent( EventComponentID eventComponentID, EventFeatureID featureID, String activityID, string productName, string lang, int expirationInHours, bool sync )
    {
      // Wraps a single id in a new list and returns the list method's result unchanged.
      return SubmitStreamEvents( eventComponentID, featureID, new List<string>() { activityID }, productName, lang, expirationInHours, sync );
    }

    #endregion Class Interface
  }
}
