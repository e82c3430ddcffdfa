// Stand-in for the .NET wrapper of the Prince HTML-to-PDF formatter (a commercial tool with its own
// licence key, not served by NuGet). Like the wrapper, it runs the formatter's executable at the
// configured path on an HTML file and waits for it; without that executable the conversion fails.
using System;
using System.Collections.Generic;
using System.Diagnostics;

public class Prince
{
    private readonly string _exePath;
    private bool _isHtml;
    private string _fileRoot;
    private string _licenseKey;

    public Prince(string exePath)
    {
        _exePath = exePath;
    }

    public void SetHTML(bool html)
    {
        _isHtml = html;
    }

    public void SetFileRoot(string fileRoot)
    {
        _fileRoot = fileRoot;
    }

    public void SetLicensekey(string licenseKey)
    {
        _licenseKey = licenseKey;
    }

    /// <summary>
    /// Formats inputPath into outputPath; logFile, when given, gets the formatter's messages.
    /// Throws when the formatter reports a failure.
    /// </summary>
    public bool Convert(string inputPath, string outputPath, string logFile)
    {
        var startInfo = new ProcessStartInfo(_exePath) { UseShellExecute = false, RedirectStandardError = true };
        if (_isHtml)
        {
            startInfo.ArgumentList.Add("--input=html");
        }
        if (!string.IsNullOrEmpty(_fileRoot))
        {
            startInfo.ArgumentList.Add("--fileroot=" + _fileRoot);
        }
        if (!string.IsNullOrEmpty(_licenseKey))
        {
            startInfo.ArgumentList.Add("--license-key=" + _licenseKey);
        }
        if (!string.IsNullOrEmpty(logFile))
        {
            startInfo.ArgumentList.Add("--log=" + logFile);
        }
        startInfo.ArgumentList.Add(inputPath);
        startInfo.ArgumentList.Add("-o");
        startInfo.ArgumentList.Add(outputPath);

        using (Process process = Process.Start(startInfo))
        {
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("The PDF formatter failed: " + errors);
            }
        }
        return true;
    }
}
