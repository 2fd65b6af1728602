/*
 * Bundles an ImageTransformationStyle with a read-only map from Guid keys to nullable Guid values.
 */
using System;
using System.Collections.Generic;

namespace ImageSystem.Services.Transformations;

public sealed record DeletedImageTransformationStyle(
    ImageTransformationStyle Style,
    IReadOnlyDictionary<Guid, Guid?> ChildDefaultStyles);
