/*
 * Defines the downloader's command line with System.CommandLine: one URL argument plus options for
 * force, token, thread count, output folder, speed limit and retries. Create builds the parser
 * with help bound to -? and printed as the fixed HelpMessage, version on -v, and the standard
 * directives, typo correction, error reporting and cancellation. Parsed input first passes
 * validate, which checks the URL, speed, counts and output folder. parseArguments then builds the
 * download parameters, runs the download with a DownloadUI for progress and prints the outcome.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Runtime.InteropServices;

namespace Ozeki;

internal class HFDownloadRootCommand : RootCommand
{
    private const string HelpMessage = 
        """
        OZEKI HFDownloader v1.0.0

        Description:
            This tool makes it possible to download files from HuggingFace.co

        Usage:
            HFDownload <url> [options]

        Parameters:
            <url>   the URL of the HuggingFace repository or file to be downloaded
            -f      force download (overwrite the file if exists) [default: False]
            -t <t>  HuggingFace access token to login
            -n <n>  number of threads to use [default: 5]
            -o <o>  output directory [default: C:\AIModels]
            -s <s>  maximum download speed in megabytes/sec [default: unlimited]
            -r <r>  number of retries [default: 20]
            -?      help
            -v      version information

        Examples:
            Download full repository:
                hfdownload.exe https://huggingface.co/nvidia/Llama-3.1-Nemotron-70B-Instruct-HF/
            Download single file from repository to custom location:
                hfdownload.exe /nvidia/Llama-3.1-Nemotron-70B-Instruct-HF/tokenizer.json -o C:/AIModels

        For more information, visit: https://downloader-docs.example/hfdownloader.html

        """;
    
    /// <summary>
    /// Defaults to null so a missing URL still parses; the handler then prints the help text.
    /// </summary>
    readonly Argument<string> argUrl = new("url", () => null);
    readonly Option<bool> optForce = new("-f", () => false, "specifies if the download should be forced");
    readonly Option<string> optAccessToken = new("-t", "specifies the HuggingFace Access Token");
    readonly Option<int> optThreadNumber= new("-n", () => 5, "specifies how many threads can be used by the downloading process");
    /// <summary>
    /// The default depends on the platform; see getDefaultOutputLocation.
    /// </summary>
    readonly Option<string> optOutputLocation = new("-o", getDefaultOutputLocation, "specifies where the files should be downloaded");
    /// <summary>
    /// Kept as text so parseDownloadSpeed can read unit suffixes.
    /// </summary>
    readonly Option<string> optDownloadSpeed = new("-s");
    readonly Option<int> optNumberOfRetries = new("-r", () => 20);
    
    private static string getDefaultOutputLocation()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return "C:\\AIModels";

        return "/AIModels";
    }
    
    private HFDownloadRootCommand()
    {
        Description = "This tool makes it possible to download files from HuggingFace.co";
        Add(argUrl);
        Add(optForce);
        Add(optAccessToken);
        Add(optThreadNumber);
        Add(optOutputLocation);
        Add(optDownloadSpeed);
        Add(optNumberOfRetries);
        
        // The validator runs during parsing; if it sets an error message, error reporting prints
        // it and the handler is not called.
        this.SetHandler(parseArguments);
        this.AddValidator(validate);
    }
    
    public static Parser Create()
    {
        var builder = new CommandLineBuilder(new HFDownloadRootCommand());
        builder.UseHelp("-?");
        builder.UseVersionOption("-v");
        
        // Filtering every section out of the default layout leaves the built-in help empty, so
        // only HelpMessage is written.
        var customizedHelpBuilder =  (HelpContext ctx) =>
        {
            ctx.HelpBuilder.CustomizeLayout(
                _ => 
                    HelpBuilder.Default
                        .GetLayout()
                        .Where(
                            section => false));

            ctx.Output.WriteLine(HelpMessage);
        };
        
        builder.UseHelp(customizedHelpBuilder);
        
        builder.UseEnvironmentVariableDirective();
        builder.UseParseDirective();
        builder.UseSuggestDirective();
        builder.UseTypoCorrections();
        builder.UseParseErrorReporting();
        builder.UseExceptionHandler();
        builder.CancelOnProcessTermination();
        return builder.Build();
    }

    private void validate(CommandResult symbolResult)
    {
        string? url = symbolResult.GetValueForArgument<string?>(argUrl);
        string outputPath = symbolResult.GetValueForOption<string>(optOutputLocation);
        int threadNumber = symbolResult.GetValueForOption<int>(optThreadNumber);
        string? downloadSpeedInString = symbolResult.GetValueForOption<string?>(optDownloadSpeed);
        int numberOfRetries = symbolResult.GetValueForOption<int>(optNumberOfRetries);

        // The hub prefix is tried first, so a bare repository path becomes a hub URL; the raw text
        // is parsed on its own only if the prefixed form fails.
        if (Uri.TryCreate("https://huggingface.co/" + url, UriKind.Absolute, out Uri? uriResult) ||
            Uri.TryCreate(url, UriKind.Absolute, out uriResult))
        {
            if (uriResult.Scheme != "https")
            {
                symbolResult.ErrorMessage = $"Invalid URL: Scheme is not https";
                return;
            }

            if (uriResult.Host != "huggingface.co")
            {
                symbolResult.ErrorMessage = $"Invalid URL: Host is not huggingface.co";
                return;
            }

            // The hub prefix alone gives the path "/". A missing URL is left to print the help.
            if (url != null && uriResult.AbsolutePath == "/")
            {
                symbolResult.ErrorMessage = $"Invalid URL: No path specified";
                return;
            }
        }
        else
        {
            symbolResult.ErrorMessage = $"Invalid URL: Specified URL can't be parsed";
            return;

        }

        if (downloadSpeedInString != null)
        {
            // Only whether it parses matters here; the handler reads the value again.
            if (!parseDownloadSpeed(downloadSpeedInString, out _))
            {
                symbolResult.ErrorMessage =
                    $"Invalid Download Speed: Specified Download Speed can't be parsed";
                return;
            }
        }

        if (threadNumber < 1)
        {
            symbolResult.ErrorMessage = "Invalid Thread Number: Number of threads must be a positive non-zero number.";
            return;
        }

        if (numberOfRetries < 1)
        {
            symbolResult.ErrorMessage = "Invalid Retry Number: Number of retries must be a positive non-zero number.";
            return;
        }
        
        
        if (outputPath == null)
        {
            return;
        }

        try
        {
            // The output folder is created here, during validation and before any download starts;
            // an existing folder is left as it is.
            Directory.CreateDirectory(outputPath);
        }
        catch (ArgumentException)
        {
            symbolResult.ErrorMessage = "Invalid Output Path: Specified path not valid: " + outputPath;
        }
        catch (UnauthorizedAccessException)
        {
            symbolResult.ErrorMessage = $"Invalid Output Path: No permission to access {outputPath}";
        }
        catch (Exception e)
        {
            symbolResult.ErrorMessage = $"Invalid Output Path: {e.Message}";
        }
    }

    private void parseArguments(InvocationContext context)
    {
        string? url = context.ParseResult.GetValueForArgument<string?>(argUrl);
        string outputPath = context.ParseResult.GetValueForOption<string>(optOutputLocation);
        bool force = context.ParseResult.GetValueForOption<bool>(optForce);
        string? accessToken = context.ParseResult.GetValueForOption<string?>(optAccessToken);
        int threadNumber = context.ParseResult.GetValueForOption<int>(optThreadNumber);
        string? downloadSpeedInString = context.ParseResult.GetValueForOption<string?>(optDownloadSpeed);
        int numberOfRetries = context.ParseResult.GetValueForOption<int>(optNumberOfRetries);

        // A missing URL passes validation on purpose and lands here to show the help text.
        if (url == null)
        {
            Console.WriteLine(HelpMessage);
            return;
        }

        if (outputPath == null)
        {
            Console.WriteLine("Invalid Output Path: No output path specified");
            return;
        }
        
        
        // -1 marks no limit and is passed on as null; validation has already rejected unparsable
        // speeds, so the parse result is not checked.
        long speedInBytes = -1;
        if (downloadSpeedInString != null)
        {
            parseDownloadSpeed(downloadSpeedInString, out speedInBytes);
        }
        
        var arguments = new OzHfDownloadParams(url, accessToken, threadNumber, force, outputPath, numberOfRetries, speedInBytes!=-1? speedInBytes : null);
        
        DownloadUI ui = new DownloadUI();
        ui.Initialize();
        
        // Stop runs on both outcomes and restores the console if rendering had started, before the
        // final message is printed.
        if (!OzHfDownloader.Download(arguments, out string? message, ui))
        {
            ui.Stop();
            Console.WriteLine(message);
            return;
        }
        
        ui.Stop();
        Console.WriteLine("HFDownloader ran successfully.");
        
    }

    /// <summary>
    /// A bare number means megabytes: 5 gives 5 * 1000 * 1000 = 5,000,000 bytes.
    /// </summary>
    public static bool parseDownloadSpeed(string downloadSpeed, out long speedInBytes)
    {
        if (long.TryParse(downloadSpeed, out long speed))
        {
            speedInBytes = speed * 1000 * 1000;
            return true;
        }

        // Each unit appears in two casings, so index / 2 is its power of 1000: 'Mb' at index 4
        // gives 1000^2, so 20Mb is 20,000,000 bytes. The first suffix that ends the text and
        // leaves a number wins; '10kb' also ends in 'b', but '10k' is not a number, so the loop
        // goes on to 'kb'.
        string[] suffixes = {"b", "B", "Kb", "kb", "Mb", "mb", "Gb", "gb", "Tb", "tb", "Pb", "pb", "Eb", "eb", "Zb", "zb", "Yb", "yb"};
        for (int i = 0; i < suffixes.Length; i++)
        {
            if (downloadSpeed.EndsWith(suffixes[i]))
            {
                if (long.TryParse(downloadSpeed.Substring(0, downloadSpeed.Length-suffixes[i].Length), out speed))
                {
                    speedInBytes = speed * (long)Math.Pow(1000, i / 2);
                    return true;
                }
            }
        }

        // No form matched; the zero only fills the out value.
        speedInBytes = 0;
        return false;
    }
}
