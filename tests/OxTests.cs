using System;
using System.Text;
using Ox;
using Xunit;

namespace Tests
{
    public class OxTests
    {
        [Fact]
        public void CrcIsCcitt16WithInitialValueFFFF()
        {
            Assert.Equal(0x29B1, CRC.Calculate(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
