/*
 * Maps each OperationCategory to its Operations-screen heading, where Optimize shows a combined
 * label.
 */
using Microsoft.AspNetCore.Http;
using TorlaDor.Local.Services;
using TorlaDor.Local.ViewModels;
using PdfRestService.Models;
using PdfRestService.Services;

namespace TorlaDor.Local.Operations;

/// <summary>Headings shown in the Operations screen.</summary>
public static class CategoryInfo
{
    /// <summary>
    /// An undefined value, such as (OperationCategory)7, falls back to its ToString, giving "7".
    /// </summary>
    public static string Title(OperationCategory c) => c switch
    {
        OperationCategory.Convert  => "Convert",
        OperationCategory.Organize => "Organize",
        OperationCategory.Optimize => "Optimize & Secure",
        OperationCategory.Extract  => "Extract",
        OperationCategory.Analyze  => "Analyze",
        _ => c.ToString()
    };
}
