/*
 * Pins down how NIErrStatus decides whether a new code may replace the current one, and how its
 * JSON message buffer handles a long message followed by a short one.
 */
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    public class NIErrStatusTests
    {
        [Fact]
        public void AnErrorIsNeverReplacedAndAWarningOnlyReplacesSuccess()
        {
            using (var status = new NIErrStatus())
            {
                // Success (0) cannot be assigned, even over a fresh status.
                Assert.False(status.AssignmentAllowed(0));
                // Trace: 5 replaces the fresh status, 7 can't replace 5, -3 replaces 5, and
                // neither -4 nor 6 can replace -3, so -3 stays and counts as fatal.
                Assert.True(status.SetCode(5));
                Assert.False(status.SetCode(7));
                Assert.True(status.SetCode(-3));
                Assert.False(status.SetCode(-4));
                Assert.False(status.SetCode(6));
                Assert.Equal(-3, status.GetCode());
                Assert.True(status.IsFatal());
            }
        }

        [Fact]
        public void KeepsAMessageLongerThanItsFirstBuffer()
        {
            using (var status = new NIErrStatus())
            {
                // The message is 614 characters: 600 x's inside a 14-character JSON wrapper.
                var message = "{\"message\":\"" + new string('x', 600) + "\"}";
                Assert.True(status.SetJsonBuffer(message));

                Assert.Equal(message, status.GetJson());
                // The internal capacity is read directly and reaches 1024 after holding the
                // 614-character message.
                Assert.Equal(1024u, status.internalStatus.capacity);
                // A short message after the long one must come back exactly, with nothing left
                // over from the longer text.
                Assert.True(status.SetJsonBuffer("{}"));
                Assert.Equal("{}", status.GetJson());
            }
        }
    }
}
