// Stand-in for the SerilogTracing.Expressions package (not served here): the one member the program
// calls, handing on to Serilog.Expressions' ExpressionTemplate.
using Serilog.Formatting;
using Serilog.Templates;
using Serilog.Templates.Themes;

namespace SerilogTracing.Expressions;

public static class Formatters
{
    /// <summary>
    /// Console text: time, level, message, then the elapsed time of a span when the event has one,
    /// and the exception.
    /// </summary>
    public static ITextFormatter CreateConsoleTextFormatter(TemplateTheme? theme = null)
    {
        return new ExpressionTemplate(
            "[{@t:HH:mm:ss} {@l:u3}] {@m}{#if Elapsed is not null} ({Elapsed:0.000} ms){#end}\n{@x}",
            theme: theme);
    }
}
