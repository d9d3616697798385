/*
 * Keeps a smoothed round-trip estimate and derives a retransmission timeout from it, clamped to
 * the range from minRto to maxRto. Update folds in one sample, and NextRto backs off from a
 * previous timeout.
 */
using System;

public class ReliableRtoCalc
{
    private uint minRto;
    private uint maxRto;
    private uint rto;

    private uint rtt;
    private double srtt;
    private double rttval;

    public uint MinRto { get { return minRto; } set { SetRtoBound(value, maxRto); } }
    public uint MaxRto { get { return maxRto; } set { SetRtoBound(minRto, value); } }
    public uint Rto { get { return rto; } }
    public uint Rtt { get { return rtt; } }

    public ReliableRtoCalc(uint minRto, uint maxRto, uint rto)
    {
        this.rto = rto;
        SetRtoBound(minRto, maxRto);
        this.rtt = 0;
        this.srtt = 0;
        this.rttval = 3.0 / 4;
    }

    /// <summary>
    /// Bounds given in either order are sorted, and the current rto is clamped into the new range.
    /// </summary>
    public void SetRtoBound(uint minRto, uint maxRto)
    {
        this.minRto = Math.Min(minRto, maxRto);
        this.maxRto = Math.Max(minRto, maxRto);
        this.rto = Math.Min(Math.Max(this.rto, this.minRto), this.maxRto);
    }
    /// <summary>
    /// srtt moves 1/8 of the way toward the sample and rttval 1/4 toward the deviation; from the
    /// start state, Update(100) gives srtt 12.5, rttval 25.5625 and rto 115 before clamping.
    /// </summary>
    public void Update(uint rtt)
    {
        this.rtt = rtt;

        double delta = rtt - srtt;
        srtt += delta / 8;

        delta = Math.Abs(delta);
        rttval += (delta - rttval) / 4;

        this.rto = (uint)(srtt + 4 * rttval + 0.5);
        this.rto = Math.Min(Math.Max(this.rto, minRto), maxRto);
    }
    /// <summary>
    /// Backoff adds half the current rto, at least 1: with rto 200, a prevRto of 200 gives 300,
    /// capped at maxRto; a prevRto of 0 returns rto.
    /// </summary>
    public uint NextRto(uint prevRto)
    {
        if (prevRto != 0)
        {
            uint add = Math.Max(rto / 2, 1);
            return Math.Min(prevRto + add, maxRto);
        }
        else
            return rto;
    }
}
