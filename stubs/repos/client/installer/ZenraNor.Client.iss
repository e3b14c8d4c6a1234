; Stand-in sample installer script (stubs/repos).
[Setup]
AppName=ZenraNor Client
AppVersion={#AppVersion}
DefaultDirName={autopf}\ZenraNor\Client

[Files]
Source: "{#SourceDir}\*"; DestDir: "{app}"; Flags: recursesubdirs
