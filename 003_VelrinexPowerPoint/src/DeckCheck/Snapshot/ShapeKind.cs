namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Portable shape kind, mirroring MsoShapeType plus the MsoPlaceholder extension.
    /// </summary>
    public enum ShapeKind
    {
        /// <summary>
        /// Members do not share MsoShapeType numbers; Unknown takes mixed or unmapped types.
        /// Placeholder is kept separate so rules can treat layout-driven shapes apart from freely
        /// placed ones, even though the placeholder also has an underlying kind.
        /// </summary>
        Unknown,           // msoShapeTypeMixed (-2)
        AutoShape,         // msoAutoShape
        TextBox,           // msoTextBox
        Picture,           // msoPicture
        Chart,             // msoChart
        Table,             // msoTable
        Group,             // msoGroup
        Line,              // msoLine
        Connector,         // msoConnector
        SmartArt,          // msoSmartArt
        Media,             // msoMedia
        Ink,               // msoInk
        Ole,               // msoEmbeddedOLEObject
        Placeholder,       // msoPlaceholder
        Freeform           // msoFreeform
    }
}
