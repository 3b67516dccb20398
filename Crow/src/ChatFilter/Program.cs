/*
 * Console loop that registers two sample words, then reads lines forever and prints each with its
 * matches masked.
 */
using UnityEngine;

namespace ChatFilter
{
    class Program
    {
        static void Main(string[] args)
        {
            SlangFilter filter = new SlangFilter();

            filter.AddSlang("AAA");
            filter.AddSlang("BB");
            
            while (true)
            {
                string input = System.Console.ReadLine();
                System.Console.WriteLine("필터링 결과 : " + filter.Filter(input));
            }
        }
    }
}
