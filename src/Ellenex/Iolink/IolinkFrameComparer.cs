using System;
using System.Linq;


namespace Ellenex.Iolink
{
	/// <summary>
	/// Frames are compared by speed first, then by raw bytes; the first mismatch found is returned.
	/// </summary>
	public class IolinkFrameComparer
	{

		/// <summary>
		/// Compares the specified a and b.
		/// </summary>
		/// <returns>The compare.</returns>
		/// <param name="options">Options.</param>
		/// <param name="a">First frame.</param>
		/// <param name="b">Second frame.</param>
		public static FrameCompareError Compare(FrameCompareOptions options, IolinkRawFrame a, IolinkRawFrame b)
		{
			FrameCompareError error = FrameCompareError.NO_ERROR;

			// 1. Speed
			if (a.Speed != b.Speed)
			{
				error = FrameCompareError.BAUDRATE_MISMATCH;
				return error;
			}

			// SequenceEqual also fails when the lengths differ.
			if (!a.RawData.SequenceEqual(b.RawData))
			{
				error = FrameCompareError.RAW_DATA_MISMATCH;
				return error;
			}

			return error;
		}


	}
}
