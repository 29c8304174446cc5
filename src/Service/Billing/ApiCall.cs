/*
 * Holds one API call's outcome; Success sets Ok with an empty code and message.
 */
using System.Net;

namespace Service.Billing;

public sealed record ApiCall<T>(bool Ok, T Value, HttpStatusCode Status, string Code, string Message)
{
  public static ApiCall<T> Success(T value, HttpStatusCode status) => new ApiCall<T>(true, value, status, "", "");
}
