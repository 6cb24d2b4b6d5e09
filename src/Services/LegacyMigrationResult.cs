/*
 * Plain mutable record of an outcome: three flags, a message that defaults to empty rather than
 * null, a source-root string and a byte count.
 */
namespace RaptorLauncher.Services
{
    public sealed class LegacyMigrationResult
    {
        public bool Attempted { get; set; }
        public bool Skipped { get; set; }
        public bool Migrated { get; set; }
        public string Message { get; set; } = "";
        public string SourceRoot { get; set; }
        public long MigratedBytes { get; set; }
    }
}
