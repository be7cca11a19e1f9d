/*
 * Pins the success rule of SubjectResult: a code succeeds when it is zero or in the 2xx range.
 * Also pins how an exception turns into a failed result that keeps its error code, its target and
 * its whole message chain.
 */
using System.Net;
using Platform.Http.Subject;

namespace Http.Tests;

public class SubjectResultTests
{
    [Theory]
    [InlineData(0, true)]
    [InlineData(200, true)]
    [InlineData(204, true)]
    [InlineData(301, false)]
    [InlineData(404, false)]
    public void Codes_in_the_2xx_range_or_zero_succeed(int code, bool succeeded)
    {
        Assert.Equal(succeeded, new SubjectResult(code).IsSucceeded);
        Assert.Equal(succeeded, new SubjectResult((HttpStatusCode)code).IsSucceeded);
    }

    [Fact]
    public void Exception_becomes_a_failed_result_that_throws_with_its_errors()
    {
        // GetErrors yields one entry for each exception in the chain, outer first. The typed copy,
        // by contrast, reports two ErrorDetails.
        var exception = new InvalidOperationException("outer", new ArgumentException("middle", new Exception("inner")));
        var result = exception.AsSubjectResult("E1", "target");

        Assert.False(result.IsSucceeded);
        Assert.Equal(new[] { "outer", "middle", "inner" }, result.GetErrors().Select(e => e.ErrorMessage));
        var thrown = Assert.Throws<SubjectResultException>(result.ThrowOnError);
        Assert.Same(result, thrown.Result);

        var typed = result.AsSubjectResult(42);
        Assert.False(typed.IsSucceeded);
        Assert.Equal(42, typed.Result);
        Assert.Equal(("E1", "target"), (typed.ErrorCode, typed.Target));
        Assert.Equal(2, typed.ErrorDetails.Length);
        // A succeeded typed result returns from ThrowOnError without throwing.
        Assert.Null(Record.Exception(new SubjectResult<int>(7).ThrowOnError));
    }

    [Fact]
    public void A_failed_typed_result_reads_its_result_as_the_default_value()
    {
        var result = new SubjectResult<int>(404, "not found");

        Assert.False(result.IsSucceeded);
        // Once the status is not a success, Result reads as default(int), which is 0.
        Assert.Equal(0, result.Result);
    }
}
