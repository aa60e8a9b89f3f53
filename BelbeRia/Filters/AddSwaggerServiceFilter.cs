using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BelbeRia.Filters;

/// <summary>
/// Adds to each operation the optional x-salesdate header that the request log reads.
/// </summary>
public class AddSwaggerServiceFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        operation.Parameters ??= new List<OpenApiParameter>();
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-salesdate",
            In = ParameterLocation.Header,
            Required = false,
            Description = "Fecha de venta (yyyy/MM/dd)",
            Schema = new OpenApiSchema { Type = "string" }
        });
    }
}
