/*
 * Downloads and runs the rules of each selected build that has a rules URL, unless the request
 * turns off rule execution. The first non-null result from RuleManager becomes e.Result and ends
 * the loop. When every build passes, e.Result stays null.
 */
using System.ComponentModel;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;

namespace appupdatercore.applicationworkers
{
    internal class RetryRulesApplicationWorker : ApplicationWorkerBase
    {
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            if (!ApplicationController.Instance.ExecutionRequest.ExecuteRules)
            {
                return;
            }

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.SelectedForInstall || !build.HasUpdateRecord || string.IsNullOrEmpty(build.UpdateRecord.RulesUrl))
                {
                    continue;
                }

                ApplicationWorkerResult result = RuleManager.DownloadAndExecuteRules(build.UpdateRecord);
                if (null != result)
                {
                    e.Result = result;
                    break;
                }
            }
        }
    }
}
