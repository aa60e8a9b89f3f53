using BelbeRia.Attributes;
using BralaLin.Interfaces;
using BralaLin.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BelbeRia.Controllers;

/// <summary>
/// Sales uploads from the point-of-sale sites. The X-Api-Key header is checked by
/// ApiKeyAuthorization: the program registers no sign-in scheme.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[ApiKeyAuthorization]
[AllowAnonymous]
public class UploadController : ControllerBase
{
    private readonly IDataService _dataService;

    public UploadController(IDataService dataService)
    {
        _dataService = dataService;
    }

    /// <summary>
    /// Stores one day of sales of a site: Data is the base64 of the gzipped JSON of a StatsResponse.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<UploadDataResponsev2>> SaveUploadDataAsync([FromBody] UploadDatav2 datav2)
    {
        return await _dataService.SaveUploadDataAsync(datav2);
    }
}
