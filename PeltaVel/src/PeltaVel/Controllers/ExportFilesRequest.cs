/*
 * JSON body for ExportFiles; DestinationFolder is its only field.
 */
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.Controllers;

public class ExportFilesRequest
{
    public string DestinationFolder { get; set; }
}
