/*
 * Wraps a BackgroundWorker so that a subclass only implements DoWork and can run it in two ways:
 * on the calling thread through RunSynchronously, or on a worker thread through BeginAsync. In the
 * asynchronous path, the worker's ProgressChanged and RunWorkerCompleted events are passed through
 * private events to the handlers given to BeginAsync, with this object as the sender. Subclasses
 * report progress and poll CancellationPending through the protected members. Dispose cancels and
 * releases the worker, and after that those members do nothing or return false.
 */
using System;
using System.ComponentModel;
using appupdatercore.interfaces;
using appupdatercore.utility;

namespace appupdatercore.applicationworkers
{
    internal abstract class ApplicationWorkerBase : IApplicationWorker, IDisposable
    {
        /// <summary>
        /// Created in the constructor and set to null only by Dispose; every member checks it for
        /// null, so calls made after disposal do nothing.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        private bool _hasBegun;
        private ApplicationWorkerResult _result;
        /// <summary>
        /// Filled by BeginAsync and raised by InternalProgressChanged; the completion handlers are
        /// kept in the event below in the same way.
        /// </summary>
        private event ProgressChangedEventHandler _progressChanged;
        private event RunWorkerCompletedEventHandler _runWorkerCompleted;

        protected ApplicationWorkerBase()
        {
            _hasBegun = false;
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(InternalProgressChanged);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(InternalCompleted);
        }

        /// <summary>
        /// Runs DoWork on the calling thread with a fresh DoWorkEventArgs. The result is whatever
        /// DoWork put in e.Result, or null if it set nothing or set a value of another type. Any
        /// exception is logged and turned into an UnhandledGeneralException result instead of
        /// propagating to the caller.
        /// </summary>
        public ApplicationWorkerResult RunSynchronously(object argument)
        {           
            DoWorkEventArgs e = new DoWorkEventArgs(argument);
            try
            {
                DoWork(this, e);
                return e.Result as ApplicationWorkerResult;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ApplicationWorker(" + this.GetType().FullName + ") exception: " + ex);
                return new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.UnhandledGeneralException);
            }
        }
        public void BeginAsync(object argument, ProgressChangedEventHandler progressChanged, RunWorkerCompletedEventHandler completed)
        {
            if (null != progressChanged)
            {
                _progressChanged += progressChanged;
            }

            if (null != completed)
            {
                _runWorkerCompleted += completed;
            }

            // DoWorkWrapper runs on the worker thread; RunWorkerAsync throws
            // InvalidOperationException if the worker is already busy.
            _backgroundWorker.DoWork += new DoWorkEventHandler(DoWorkWrapper);
            _backgroundWorker.RunWorkerAsync(argument);
            _hasBegun = true;
        }

        private void DoWorkWrapper(object sender, DoWorkEventArgs e)
        {
            try
            {
                DoWork(sender, e);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ApplicationWorker(" + this.GetType().FullName + ") exception: " + ex);
                // Rethrowing lets BackgroundWorker capture the exception into
                // RunWorkerCompletedEventArgs.Error, which InternalCompleted then treats as a
                // failed run.
                throw;
            }
        }

        /// <summary>
        /// Only raises the worker's cancellation flag; DoWork must poll CancellationPending and
        /// stop by itself.
        /// </summary>
        public virtual void CancelAsync()
        {
            if (null == this._backgroundWorker)
            {
                return;
            }

            if (this._backgroundWorker.IsBusy)
            {
                this._backgroundWorker.CancelAsync();
            }
        }

        protected bool CancellationPending
        {
            get
            {
                return null != this._backgroundWorker && this._backgroundWorker.CancellationPending;
            }
        }

        public bool IsWorkingAsync
        {
            get
            {
                return null != this._backgroundWorker && this._backgroundWorker.IsBusy;
            }
        }

        public void Dispose()
        {
            Logger.Instance.Info("ApplicationWorkerBase(" + GetType().FullName + ").Dispose");
            if (null == this._backgroundWorker)
            {
                return;
            }

            // Cancel before disposing, so that a running DoWork that polls CancellationPending
            // gets the chance to stop.
            CancelAsync();
            this._backgroundWorker.Dispose();
            this._backgroundWorker = null;
        }

        protected void ReportProgress(int percent)
        {
            if (null == this._backgroundWorker)
            {
                return;
            }

            this._backgroundWorker.ReportProgress(percent);
        }
        protected void ReportProgress(int percent, object state)
        {
            if (null == this._backgroundWorker)
            {
                return;
            }

            this._backgroundWorker.ReportProgress(percent, state);
        }

        private void InternalProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (null != this._progressChanged)
            {
                this._progressChanged(this, e);
            }
        }

        private void InternalCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled or failed run stores null instead of reading e.Result, because reading
            // that property throws in those two cases.
            _result = e.Cancelled || e.Error != null ? null : e.Result as ApplicationWorkerResult;
            if (null != this._runWorkerCompleted)
            {
                // Handlers receive this worker as the sender, not the inner BackgroundWorker.
                this._runWorkerCompleted(this, e);
            }
        }

        /// <summary>
        /// An implementation sets e.Result to an ApplicationWorkerResult to report an outcome; if
        /// it leaves e.Result unset, RunSynchronously returns null.
        /// </summary>
        protected abstract void DoWork(object sender, DoWorkEventArgs e);
    }
}
