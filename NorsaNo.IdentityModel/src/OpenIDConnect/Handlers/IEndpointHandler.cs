namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    /// <summary>
    /// An endpoint's request handling: the page extracts the parameters with the handler's own
    /// ExtractParameters overload, then validates them and writes the response content.
    /// </summary>
    internal interface IEndpointHandler
    {
        void ValidateParameters();

        string ProduceResponseContent();
    }
}
