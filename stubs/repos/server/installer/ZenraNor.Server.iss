; Stand-in sample installer script (stubs/repos).
[Setup]
AppName=ZenraNor Server
AppVersion={#AppVersion}
DefaultDirName={autopf}\ZenraNor\Server

[Files]
Source: "{#SourceDir}\*"; DestDir: "{app}"; Flags: recursesubdirs
