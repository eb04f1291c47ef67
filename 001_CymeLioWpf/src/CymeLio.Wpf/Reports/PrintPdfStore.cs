/*
 * Keeps a folder of generated PDFs bounded. New files get a GUID suffix, and an hourly loop
 * deletes suffixed files last written at least three days ago. Each pass then asks the journal to
 * prune its PDF records with the same cutoff.
 */
using System.Diagnostics;
using System.Threading;

namespace CymeLio.Wpf.Reports;

public sealed class PrintPdfStore( string directory )
{
    /// <summary>
    /// A name "slip" becomes slip-&lt;32 hex digits&gt;.pdf, and pruning deletes only files whose
    /// suffix parses in this "N" format.
    /// </summary>
    public string NewPath( string name ) =>
        Path.GetFullPath( Path.Combine( directory, name + "-" + Guid.NewGuid( ).ToString( "N" ) + ".pdf" ) );
    public Task PruneAsync( PayrollJournal journal, DateTime utcNow, CancellationToken ct = default ) => Task.Run( async ( ) =>
    {
        var cutoff = utcNow.AddDays( -3 );
        if ( Directory.Exists( directory ) && ( File.GetAttributes( directory ) & FileAttributes.ReparsePoint ) == 0 )
            foreach ( var path in Directory.EnumerateFiles( directory, "*.pdf" ) )
            {
                ct.ThrowIfCancellationRequested( );
                var name = Path.GetFileNameWithoutExtension( path );
                var marker = name.LastIndexOf( '-' );
                // Only the text after the last hyphen is parsed, so names that contain hyphens
                // themselves still match.
                if ( marker >= 0 && Guid.TryParseExact( name[ ( marker + 1 ).. ], "N", out _ ) ) DeleteExpired( path, cutoff );
            }
        await journal.PrunePdfAsync( cutoff, ct ).ConfigureAwait( false );
    }, ct );
    internal static void DeleteExpired( string path, DateTime cutoffUtc )
    {
        try
        {
            var info = new FileInfo( path );
            if ( info.Exists && ( info.Attributes & FileAttributes.ReparsePoint ) == 0 && info.LastWriteTimeUtc <= cutoffUtc ) info.Delete( );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            Trace.WriteLine( "PDF retention: " + ex.GetType( ).Name );
        }
    }
    public async Task MaintainAsync( PayrollJournal journal, CancellationToken ct )
    {
        using var timer = new PeriodicTimer( TimeSpan.FromHours( 1 ) );
        try
        {
            do
            {
                // IO and access errors are traced so one failed pass does not stop later hourly
                // passes, while cancellation ends the loop quietly.
                try { await PruneAsync( journal, DateTime.UtcNow, ct ).ConfigureAwait( false ); }
                catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
                {
                    Trace.WriteLine( "PDF retention: " + ex.GetType( ).Name );
                }
            } while ( await timer.WaitForNextTickAsync( ct ).ConfigureAwait( false ) );
        }
        catch ( OperationCanceledException ) when ( ct.IsCancellationRequested ) { }
    }
}
