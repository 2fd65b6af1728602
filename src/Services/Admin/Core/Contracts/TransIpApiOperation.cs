/*
 * Records describing one API operation (HTTP method, path, query and body fields, and whether a
 * call may create an invoice) and a captured raw HTTP response.
 */
using System;
using System.Collections.Generic;

namespace ImageSystem.Services.Admin.Core.Contracts;

public sealed record TransIpApiOperation(
    string Group,
    string Resource,
    string Name,
    string Method,
    string Path,
    string Description,
    IReadOnlyList<TransIpApiField> QueryParameters,
    IReadOnlyList<TransIpApiField> RequestFields,
    bool MayCreateInvoice);

public sealed record TransIpApiResponse(
    System.Net.HttpStatusCode StatusCode,
    string ReasonPhrase,
    string ContentType,
    string Body,
    Uri RequestUri);
