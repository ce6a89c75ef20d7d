namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// ChannelA comes first so that it is the default: the resampler relies on a fresh level
	/// trigger channel being channel A.
	/// </summary>
	public enum VdasChannel { ChannelA, ChannelB, None }

	public enum ChartAxis { xAxis, yAxis }

	public enum Edge { Rising, Falling }
}
