// Stand-in for the missing WebServiceCore library: only the members this back end calls.
using System;
using System.Net;

namespace WebServiceCore.RestApi
{
    /// <summary>Marks a class whose [RestApi] methods the router publishes.</summary>
    public interface IRestAPI { }

    public enum RestApiIntent { GET, POST, PUT, DELETE }
    public enum ParamLocation { Query, Path, Body, BODY, POST, JsonBody, Content, Data, Parms }
    public enum NeedSessionOptions { Required, Optional, None }

    [AttributeUsage(AttributeTargets.Method)]
    public class RestApiAttribute : Attribute
    {
        public RestApiAttribute() { }
        public RestApiAttribute(string route) { Route = route; }
        public RestApiIntent? IntentValue;
        public RestApiIntent Intent { get => IntentValue ?? RestApiIntent.GET; set => IntentValue = value; }
        public string ContentType { get; set; }
        public int AllowedConcurrentRequestsByToken { get; set; }
        public string Route { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Other framework version's endpoint mark: the route is the method part.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RestApiMethodAttribute : RestApiAttribute
    {
        public RestApiMethodAttribute() { }
        public RestApiMethodAttribute(string route) : base(route) { }
    }

    /// <summary>Absolute path of an endpoint.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UrlAttribute : Attribute
    {
        public string Path { get; }
        public UrlAttribute(string path) { Path = path; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class RestApiDocAttribute : Attribute
    {
        public RestApiDocAttribute() { }
        public RestApiDocAttribute(string text) { Summary = text; }
        public string Summary { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class RestApiParamAttribute : Attribute
    {
        public RestApiParamAttribute() { }
        public RestApiParamAttribute(string description, ParamLocation location, bool FromBody = false) { Location = location; }
        public ParamLocation Location { get; set; } = ParamLocation.Query;
    }

    /// <summary>The parameter is the request body.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class RestApiBodyParamAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromQueryAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class RestApiRightAttribute : Attribute
    {
        public IOLicence.CSTRights Right { get; }
        public RestApiRightAttribute(IOLicence.CSTRights right) { Right = right; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class RestApiNeedSessionAttribute : Attribute
    {
        public NeedSessionOptions Options { get; }
        public RestApiNeedSessionAttribute(NeedSessionOptions options = NeedSessionOptions.Required) { Options = options; }
    }

    public class RestApiResultInfo
    {
        public int Error { get; set; }
    }

    /// <summary>A status, an optional message and the error block of an answer.</summary>
    public class RestApiResult
    {
        public HttpStatusCode StatusCode { get; }
        public string Message { get; }
        public RestApiResultInfo Result { get; } = new RestApiResultInfo();
        public RestApiResult(HttpStatusCode status) { StatusCode = status; }
        public RestApiResult(HttpStatusCode status, string message) { StatusCode = status; Message = message; }
    }

    /// <summary>A value with 200, or the status of a non-generic result.</summary>
    public class RestApiResult<T>
    {
        public T Value { get; }
        public RestApiResult Status { get; }
        public RestApiResult(T value) { Value = value; }
        public RestApiResult(RestApiResult status) { Status = status; }
        public static implicit operator RestApiResult<T>(T value) => new RestApiResult<T>(value);
        public static implicit operator RestApiResult<T>(RestApiResult status) => new RestApiResult<T>(status);
    }
}
