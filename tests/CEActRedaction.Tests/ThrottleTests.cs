/*
 * Checks that Redactor's private ThrottleIfNeeded returns with no progress message under default
 * settings, while with MaxMemUsage 1 it reports one suspension message and waits until the token
 * is cancelled.
 */
using CEActRedaction.Settings;
using CECommon;
using Xunit;

namespace CEActRedaction.Tests
{
    public class ThrottleTests
    {
        [Fact]
        public void CancellationEndsAWaitForMemoryThatNeverFreesUp()
        {
            var messages = new List<ProgressMessage>();
            using var cancellation = new CancellationTokenSource();
            var redactor = new Redactor(new SynchronousProgress(messages), 3, cancellation.Token);

            Private.Call(redactor, "ThrottleIfNeeded", new RedactionSettings());
            Assert.Empty(messages);

            cancellation.CancelAfter(TimeSpan.FromMilliseconds(700));
            // Reflection wraps the cancellation in a TargetInvocationException, hence the inner
            // exception check below.
            var error = Assert.Throws<System.Reflection.TargetInvocationException>(() =>
                Private.Call(redactor, "ThrottleIfNeeded", new RedactionSettings { MaxMemUsage = 1 }));

            Assert.IsType<OperationCanceledException>(error.InnerException);
            Assert.Matches(@"^Memory at \d+% - suspending redaction\.$", Assert.Single(messages).Message);
        }
    }
}
