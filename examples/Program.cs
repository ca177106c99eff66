using System;

// The first argument names the part: parser, metadata, license, logon or config.
switch (args.Length > 0 ? args[0] : "")
{
    case "parser": Examples.ParserExample.Run(); break;
    case "metadata": Examples.MetadataExample.Run(); break;
    case "license": Examples.LicenseExample.Run(args); break;
    case "logon": Examples.LogonExample.Run(args); break;
    case "config": Examples.ConfigExample.Run(); break;
    default: Console.WriteLine("usage: dotnet run --project examples -- parser|metadata|license|logon|config [arguments]"); return 1;
}
return 0;
