/*
 * Keeps the Lucene.Net compatibility version, 4.8, in one shared constant.
 */
using Lucene.Net.Util;

namespace MailSeek.Core.Indexing;

public static class LuceneConst
{
    public const LuceneVersion Version = LuceneVersion.LUCENE_48;
}
