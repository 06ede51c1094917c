using System;

namespace DORSARIONetService
{
    public class Program
    {
        public static int Main(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
