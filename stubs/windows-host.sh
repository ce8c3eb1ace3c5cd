#!/bin/sh
# Stand-in for the Windows host's state that AppUpdater reads and Mono's framework does not write:
# the registry key of an installed .NET Framework 4 (ApplicationController.EnforceDependencies).
csharp -e 'var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"); k.SetValue("Install", 1); k.Close();'
