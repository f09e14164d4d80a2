/*
 * Compares a page size given as whole-number height and width with measured sizes, accepting a
 * page turned 90 degrees as a match. IsSame needs both dimensions within 0.001, IsSameEnough needs
 * both within a percentage tolerance and returns the average difference or -1, and FindTolerance
 * returns the smaller average difference of the two orientations.
 */
using System;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
   public static class PDFSize
   {
      
      public static bool IsSame(int sizeH, int sizeW, double newH, double newW)
      {
            //first compare the explicit sizes directly
         return ((Math.Abs(sizeH - newH) < 0.001 && Math.Abs(sizeW - newW) < 0.001)||(Math.Abs(sizeW - newH) < 0.001 && Math.Abs(sizeH - newW) < 0.001));

      }

      public static double IsSameEnough(int sizeH, int sizeW, double newH, double newW, double sizeTol)
      {
          Func<double, double, double, double> percentFucntion =
              (n1, n2, percentage) =>
              {
                  // A new dimension near zero cannot serve as divisor, so it counts as no match.
                  if (Math.Abs(n2) < 0.01)
                      return -1;
                  var diff = Math.Abs(n2 - n1);
                  // The 0.001 floor keeps a perfect match positive so it passes the > 0 tests:
                  // 100x200 against 101x200 with tolerance 2 gives 0.99 and 0.0005 percent,
                  // returning about 0.495.
                  if (diff < 0.001)
                  {
                      diff = 0.001;
                  }
                  var percent = Math.Abs(diff / n2) * 100;
                  if (percentage > percent)
                      return percent;
                  return -1;
              };
          if (percentFucntion(sizeH, newH, sizeTol) > 0 && percentFucntion(sizeW, newW, sizeTol) > 0)
          {
              return ((percentFucntion(sizeH, newH, sizeTol) + (percentFucntion(sizeW, newW, sizeTol)))/2);
          }
            
            
          if(percentFucntion(sizeH, newW, sizeTol) > 0 && percentFucntion(sizeW, newH, sizeTol) >0)
          {
              return ((percentFucntion(sizeH, newW, sizeTol) + (percentFucntion(sizeW, newH, sizeTol)))/2);
          }
          return -1;
      }

      public static double FindTolerance(int sizeH, int sizeW, double newH, double newW, double sizeTol)
      {
          Func<double, double, double> percentFucntion =
              (n1, n2) =>
              {
                  if (Math.Abs(n2) < 0.01)
                      return 0;
                  var diff = Math.Abs(n2 - n1);
                  if (diff < 0.001)
                  {
                      // Here a near-exact match returns 0.001 itself, not a percentage: 100x200
                      // against 200x100 gives 75 straight (50 and 100) and 0.001 rotated, so 0.001
                      // is returned.
                      return 0.001;
                  }
                  return (diff/n2) * 100;
              };

          var percentage = ((percentFucntion(sizeH, newH) + percentFucntion(sizeW, newW))/2);

          var alternatePercentage = ((percentFucntion(sizeH, newW) + percentFucntion(sizeW, newH))/2); 
          
          return (percentage > alternatePercentage) ? alternatePercentage : percentage;
      }
   }
}
