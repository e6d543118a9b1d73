/*
 * Carries the size figures a table reports for its file.
 */
namespace DraleRel
{
	internal class TableInfo
	{
		public long DataSize { get; set; }
		public long EffectiveDataSize { get; set; }
	}
}
