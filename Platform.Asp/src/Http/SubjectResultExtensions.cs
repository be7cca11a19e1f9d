/*
 * Turns localization items and subject-result exceptions into MVC results. An item becomes a
 * SubjectResult built from its id, target and text plus optional error details, wrapped in an
 * ObjectResult.
 */
using Microsoft.AspNetCore.Mvc;
using Platform.Http.Subject;
using Platform.Localization;
#nullable enable

namespace Platform.Http;

public static class SubjectResultExtensions
{
    public static SubjectResult AsSubjectResult(this LocalizationItem item, IEnumerable<SubjectResultErrorDetails>? errors = null)
    {
        return new SubjectResult(item.Id, item.Target, item.Text, errors); 
    }
    public static ObjectResult AsObjectResult(this LocalizationItem item, IEnumerable<SubjectResultErrorDetails>? errors = null)
    {
        return new ObjectResult(item.AsSubjectResult(errors));
    }
    public static ActionResult AsActionResult(this LocalizationItem item, IEnumerable<SubjectResultErrorDetails>? errors = null)
    {
        var result = item.AsObjectResult(errors);
        // An item with no HTTP status code produces a 500 response.
        result.StatusCode = item.HttpStatusCode ?? 500;
        return result;
    }
    public static ActionResult AsActionResult(this LocalizationItem item, Exception ex)
    {
        // The exception is first converted to a subject result, and its errors become the error
        // details of the item's result.
        var result = item.AsObjectResult(ex.AsSubjectResult().GetErrors());
        result.StatusCode = item.HttpStatusCode ?? 500;
        return result;
    }
    public static ActionResult AsActionResult(this SubjectResultException item)
    {
        // This exception type always maps to 400, whereas the HTTP variant below uses the status
        // code it carries.
        return new ObjectResult(item.Result) { StatusCode = 400 };
    }
    public static ActionResult AsActionResult(this SubjectResultHttpException item)
    {
        return new ObjectResult(item.Result) { StatusCode = (int)item.HttpStatusCode };
    }
}
