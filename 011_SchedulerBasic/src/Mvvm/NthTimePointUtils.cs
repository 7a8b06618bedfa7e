/*
 * Maps the supported acquire-every-Nth-time-point values to display labels and back, using two
 * parallel lists built once by the static constructor. Conversion in either direction looks up an
 * index in one list and reads the other.
 */
using System;
using System.Collections.Generic;

using MicroscopeCommon;


// this file contains classes related to acquisition scheduling


namespace SchedulerBasic.Mvvm
{
  public static class NthTimePointUtils
  {
    static List<int> NthTimePointIntValues;
    public static List<string> NthTimePointStringValues;

    static NthTimePointUtils()
    {
      // Both lists share indices, so any value added here gets its label at the same position.
      NthTimePointIntValues = new List<int>() { 1, 2, 3, 4, 6, 8, 10, 12, 18, 24 };
      NthTimePointStringValues = new List<string>();
      foreach (int item in NthTimePointIntValues)
      {
        if (item == 1)
          NthTimePointStringValues.Add("Time point");
        else if (item == 2)
          NthTimePointStringValues.Add("2nd time point");
        else if (item == 3)
          NthTimePointStringValues.Add("3rd time point");
        else
          NthTimePointStringValues.Add(item.ToString() + "th time point");
      }
    }

    /// <summary>
    /// For example, 12 returns "12th time point", while 5 is not in the list and throws.
    /// </summary>
    public static string NthTimePointToString(this int nthTimePoint)
    {
      if (NthTimePointIntValues.Contains(nthTimePoint))
        return NthTimePointStringValues[NthTimePointIntValues.IndexOf(nthTimePoint)];

      throw new ArgumentException("Unsupported AcquireNthTimePoint value.", "nthTimePoint");
    }

    /// <summary>
    /// Needs an exact label match, so "1st time point" throws, since 1 maps to "Time point".
    /// </summary>
    public static int NthTimePointToInt(string nthTimePoint)
    {
      if (NthTimePointStringValues.Contains(nthTimePoint))
        return NthTimePointIntValues[NthTimePointStringValues.IndexOf(nthTimePoint)];

      throw new ArgumentException("Unsupported AcquireNthTimePoint value.", "nthTimePoint");
    }
  }
}
