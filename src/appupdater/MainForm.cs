using System.Windows.Forms;
using appupdatercore.controllers;
using appupdatercore.interfaces;
using appupdatercore.utility;

namespace appupdater
{
    public class MainForm : Form, IMainForm
    {
        public string GetLanguage(bool emptyIfEnglish)
        {
            return CustomerFileSupport.GetLanguage(ApplicationController.Instance.Settings.MyLanguage, emptyIfEnglish);
        }

        public void InitializeNonUI()
        {
            CreateHandle();
        }

        public void SetViewState(ApplicationStates viewState)
        {
        }

        public void MinimizeToTray()
        {
        }

        public void ShowTrayIcon(bool visible)
        {
        }

        public void SetExtendedViewOption(string key, string option)
        {
        }
    }
}
