/*
 * Checks that a localization item turns into an ObjectResult with its own status code, or 500 when
 * it has none. The body carries the item's fields and the exception chain.
 */
using Microsoft.AspNetCore.Mvc;
using Platform.Http;
using Platform.Http.Subject;
using Platform.Localization;

namespace Asp.Tests;

public class LocalizationResultTests
{
    [Theory]
    [InlineData(404, 404)]
    [InlineData(null, 500)]
    public void LocalizationItem_AsActionResult_AnswersItsStatusWithTheSubjectResultAndTheExceptionsErrors(int? status, int expected)
    {
        var item = new LocalizationItem { Id = "NoteMissing", Target = "Note", Text = "No such note", HttpStatusCode = status };

        var result = Assert.IsType<ObjectResult>(item.AsActionResult(new InvalidOperationException("outer", new Exception("inner"))));

        Assert.Equal(expected, result.StatusCode);
        var subject = Assert.IsType<SubjectResult>(result.Value);
        Assert.Equal(("NoteMissing", "Note", "No such note"), (subject.ErrorCode, subject.Target, subject.ErrorMessage));
        // The details follow the exception chain from the outside in: the outer message first,
        // then its inner exception's.
        Assert.Equal(["outer", "inner"], subject.ErrorDetails.Select(e => e.ErrorMessage));
    }
}
