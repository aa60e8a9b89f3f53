/*
 * Holds process-wide settings; the docs root path stays empty until it is assigned.
 */
namespace ValvoVio.Classes;

internal static class VarGlobals
{
    public static string GlobalRootDocsPath = String.Empty;
}
