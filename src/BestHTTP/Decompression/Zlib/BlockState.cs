/*
 * Internal status values where NeedMore is zero and so the default, followed by block and finish
 * stages.
 */
namespace BestHTTP.Decompression.Zlib
{
	internal enum BlockState
	{
		NeedMore,
		BlockDone,
		FinishStarted,
		FinishDone
	}
}
