/*
 * Three memory pressure levels, ordered from Normal to Critical.
 */
namespace MailSeek.Core.Stores;

public enum MemoryPressure { Normal, Tight, Critical }
