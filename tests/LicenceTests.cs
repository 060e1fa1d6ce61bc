using System.Diagnostics;

namespace Connection.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckRefusesEveryKeyAndFromTheThirdFailureWaitsTenSecondsAfterThePrevious()
        {
            // The first two refusals return at once.
            Assert.False(CheckKey.Check("any key"));
            Assert.False(CheckKey.Check("another key"));
            var sincePrevious = Stopwatch.StartNew();

            // The third refusal comes from the constructor after about ten seconds, counted from
            // the previous refusal.
            var refusal = Assert.Throws<Exception>(() => new TestConnection());

            Assert.Equal("Key Fail!", refusal.Message);
            Assert.InRange(sincePrevious.Elapsed.TotalSeconds, 9.9, 12);
        }

        [Fact]
        public void AnEmptyInternalKeyIsRefusedBeforeTheCheck()
        {
            // An empty InternalKey is refused before any key check.
            var refusal = Assert.Throws<Exception>(() => new KeylessConnection());
            Assert.Equal("Need to override InternalKey to use", refusal.Message);
        }
    }
}
