/*
 * Holds comparison settings; a new instance ignores timestamps by default.
 */
namespace Ellenex.Iolink
{
	public class FrameCompareOptions
	{

		public FrameCompareOptions()
		{
			IgnoreTimestamp = true;
		}

		public bool IgnoreTimestamp
		{
			get;
			set;
		}
	}

}
