/*
 * Names two music stores and the four outcomes an import from a store can report.
 */
namespace Lucent.Stores;

public enum MusicStore { Bandcamp, Beatport }

public enum StoreImportOutcome { Imported, AlreadyImported, NotFromStore, NotReady }
