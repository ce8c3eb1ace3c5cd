#!/bin/sh
# Stand-in for an installed MelvaTo application, as its installer leaves it on Windows: the registry key
# HKLM\SOFTWARE\PelviMex\MelvaTo (registry.baseDirectory in settings_appupdater.xml) with ProdVersion,
# its InstallInfo\BUILDID subkey with Path (the installed-application record XML) and AppPath, and that
# record file. Mono keeps the registry in files (/etc/mono/registry); this writes it through csharp.
# Usage: register.sh BUILDID NAME [PRODVERSION]   |   register.sh --remove
set -e
base='SOFTWARE\PelviMex\MelvaTo'
if [ "$1" = "--remove" ]; then
    csharp -e "Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@\"$base\", false);"
    exit 0
fi
build="$1"; name="$2"; prod="${3:-$1}"
dir="${INSTALLED_APP_DIR:-/tmp/melvato-installed}"
mkdir -p "$dir"
cat > "$dir/$build.xml" <<XML
<InstalledApplicationRecord><BuildID>$build</BuildID><Customer></Customer><Variant></Variant><Schema>1</Schema><ApplicationNames><LocalizedName><LanguageID>en</LanguageID><AppName>$name</AppName></LocalizedName></ApplicationNames></InstalledApplicationRecord>
XML
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$base\"); k.SetValue(\"ProdVersion\", \"$prod\"); k.Close();
k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$base\InstallInfo\\$build\"); k.SetValue(\"Path\", \"$dir/$build.xml\"); k.SetValue(\"AppPath\", \"\"); k.Close();"
