using System;
using System.Collections.Generic;
using System.Drawing;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Represents a single issue found during deck checking
    /// </summary>
    public class DeckCheckResult
    {
        // Core required fields
        public int SlideNumber { get; set; }
        public string ShapeId { get; set; }
        public string ShapeName { get; set; }
        public string Category { get; set; }
        public CheckSeverity Severity { get; set; }
        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public string Description { get; set; }
        public string SuggestedFix { get; set; }
        
        // Deck locator enhancements (optional, with defaults)
        public RectangleF LocationBoundsPt { get; set; }
        public TextRangeRef TextRange { get; set; }
        public List<FixAction> FixActions { get; set; }
        
        /// <summary>
        /// Single fix action, stored as the first entry of FixActions
        /// </summary>
        public Action<object> AutoFixAction
        {
            get
            {
                // An empty or null list both mean no fix.
                if (FixActions == null || FixActions.Count <= 0)
                    return null;
                return FixActions[0].Action;
            }
            set
            {
                // Setting null clears every fix action, including extra ones beyond the first.
                if (value == null)
                {
                    FixActions = new List<FixAction>();
                    return;
                }
                // Replaces the whole list, so any additional FixActions are dropped when this
                // setter is used.
                FixActions = new List<FixAction> { new FixAction { Label = "Fix", Action = value } };
            }
        }
        
        /// <summary>
        /// Indicates whether an automatic fix is available for this issue
        /// </summary>
        public bool CanAutoFix => FixActions != null && FixActions.Count > 0;
        
        /// <summary>
        /// Initialize a new DeckCheckResult
        /// </summary>
        public DeckCheckResult()
        {
            Severity = CheckSeverity.Medium;
            ShapeId = string.Empty;
            ShapeName = string.Empty;
            Category = string.Empty;
            RuleId = string.Empty;
            RuleName = string.Empty;
            Description = string.Empty;
            SuggestedFix = string.Empty;
            // Starts empty rather than null so CanAutoFix and AutoFixAction need no null guard in
            // normal use.
            FixActions = new List<FixAction>();
        }
        
        /// <summary>
        /// Initialize a new DeckCheckResult with basic information
        /// </summary>
        public DeckCheckResult(int slideNumber, string category, CheckSeverity severity, 
            string ruleId, string ruleName, string description)
            : this()
        {
            SlideNumber = slideNumber;
            Category = category;
            Severity = severity;
            RuleId = ruleId;
            RuleName = ruleName;
            Description = description;
        }
        
        /// <summary>
        /// Initialize a new DeckCheckResult with basic information (simplified constructor)
        /// </summary>
        public DeckCheckResult(int slideNumber, string category, CheckSeverity severity, 
            string ruleName, string description)
            : this(slideNumber, category, severity, ruleName, ruleName, description)
        {
        }
        
        /// <summary>
        /// Generate a unique key for deduplication
        /// </summary>
        /// <returns>Unique key string</returns>
        public string GetKey()
        {
            // A result without a text range keys as "0_0", the same as a range at char 0 with
            // length 0. Example: slide 4, shape "12", rule "R1", range 5/3 gives "4_12_R1_5_3".
            string textRangeKey = TextRange != null ? $"{TextRange.StartChar}_{TextRange.Length}" : "0_0";
            return $"{SlideNumber}_{ShapeId}_{RuleId}_{textRangeKey}";
        }
    }
    
    /// <summary>
    /// Represents an action that can be taken to fix an issue
    /// </summary>
    public class FixAction
    {
        /// <summary>
        /// Display label for the fix action
        /// </summary>
        public string Label { get; set; }
        
        /// <summary>
        /// Action to perform to fix the issue
        /// </summary>
        public Action<object> Action { get; set; }
        
        /// <summary>
        /// Optional description of what the fix will do
        /// </summary>
        public string Description { get; set; }
    }
    
    /// <summary>
    /// Represents a reference to a specific text range within a shape
    /// </summary>
    public class TextRangeRef
    {
        /// <summary>
        /// Paragraph index (1-based)
        /// </summary>
        public int ParagraphIndex { get; set; }
        
        /// <summary>
        /// Starting character position (0-based)
        /// </summary>
        public int StartChar { get; set; }
        
        /// <summary>
        /// Length of the text range
        /// </summary>
        public int Length { get; set; }
    }
}
