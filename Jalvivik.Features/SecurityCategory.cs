/*
 * Groups an antivirus feature and an application-control feature into one category, passes each
 * lifecycle call on to every registered feature, and reports success only when all of them
 * succeed. OnStart registers the two features, so the other calls reach no feature before it runs
 * or after OnStop clears the list.
 */
using Jalvivik.ObjectModule;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Jalvivik.Features
{
    public class SecurityCategory : IBaseCategory
    {
        AntiVirusFeature _avFeature = new AntiVirusFeature();
        ApplicationControlFeature _appControl = new ApplicationControlFeature();

        List<IBaseFeature> _Features = new List<IBaseFeature>();
        #region IBaseProduct Members

        /// <summary>
        /// Both features are appended on each call without clearing first, so calling OnStart twice
        /// before OnStop registers and starts each feature twice.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            this._Features.Add(_avFeature);
            this._Features.Add(_appControl);
            bool _Started = true;
            // Every feature is started even after an earlier one fails, because a failure only
            // clears the flag.
            foreach (var item in this._Features)
                if (!item.OnStart())
                    _Started = false;

            return _Started;
        }
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            bool _Stopped = true;
            foreach (var item in this._Features)
                if (!item.OnStop(threads, tasks))
                    _Stopped = false;
            // Clearing the list lets a later OnStart register the features again.
            this._Features.Clear();
            return _Stopped;
        }
        public bool OnSuspend()
        {
            
            bool _Suspend = true;
            foreach (var item in this._Features)
                if (!item.OnSuspend())
                    _Suspend = false;
            return _Suspend;
        }
        public bool OnEarlyResume()
        {
            bool IsResumes = true;
            foreach (var item in this._Features)
            {
                // The non-short-circuiting &= still calls OnEarlyResume on every feature after one
                // returns false.
                IsResumes &= item.OnEarlyResume();

            }

            return IsResumes;
        }
        public bool OnResume()
        {
            bool IsResumes = true;
            foreach (var item in this._Features)
            {
                IsResumes &= item.OnResume();
                
                
            }
            
            return IsResumes;
        }
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            return;
        }

        public bool IsSecured(Dictionary<string, List<string>> reason)
        {
            if (reason == null) {
                // A null dictionary gives false without checking any feature.
                return false;
            }

            bool IsSecured = true;
            foreach (var item in this._Features)
            {
                if (!item.IsSecured().IsSecured)
                {
                    // Each key is the feature's full type name with a null value, and Add throws
                    // if the caller's dictionary already holds that key.
                    reason.Add(item.GetType().ToString(), null);
                    IsSecured = false;
                }
            }

            return IsSecured;
        }
        #endregion
    }
}
