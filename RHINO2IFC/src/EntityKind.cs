namespace RHINO2IFC
{
    /// <summary>
    /// How an object is exported: as a meshed solid, a polyline, a point annotation, or through the parts
    /// of a block; anything else is skipped.
    /// </summary>
    public enum EntityKind
    {
        Solid,
        Wireframe,
        Annotation,
        Container,
        UnsupportedInThisVersion,
    }
}
