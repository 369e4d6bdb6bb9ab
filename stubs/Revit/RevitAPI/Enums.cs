// Stand-in for Autodesk Revit's API (RevitAPI.dll): the enumerations the project uses. See stubs/Revit/README.md.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only the values the project uses are listed. Revit defines many more, so Enum.Parse of any
    /// other name fails in this stub.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Lines = -2000051,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_Viewports = -2000510,
        OST_ScheduleGraphics = -2000570,
        OST_Schedules = -2000573,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Sheets = -2003100,
        OST_ProjectInformation = -2003101,
        OST_GenericModelTags = -2005020,
        OST_MechanicalEquipmentTags = -2005013,
        OST_PlumbingFixtureTags = -2005014,
        OST_PipingSystem = -2008043,
        OST_PipeCurves = -2008044,
        OST_PipeTags = -2008047,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
        OST_PipeFittingTags = -2008061,
        OST_PipeAccessoryTags = -2008062,
        OST_Sprinklers = -2008099,
        OST_SprinklerTags = -2008100,
        OST_PipeInsulations = -2008122,
        OST_PipeSegments = -2008186,
        OST_Materials = -2000700,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_TYPE_PARAM = -1002052,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002050,
        SYMBOL_NAME_PARAM = -1002002,
        SYMBOL_FAMILY_NAME_PARAM = -1002003,
        SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM = -1002001,
        DATUM_TEXT = -1002500,
        LEVEL_ELEV = -1007000,
        FAMILY_CONTENT_PART_TYPE = -1002600,
        FAMILY_LEVEL_PARAM = -1001352,
        INSTANCE_ELEVATION_PARAM = -1001360,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001364,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_PIPE_DIAMETER_PARAM = -1140219,
        RBS_SYSTEM_ABBREVIATION_PARAM = -1140325,
        RBS_SYSTEM_NAME_PARAM = -1140326,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140317,
        RBS_INSULATION_THICKNESS_FOR_PIPE = -1140410,
        SHEET_WIDTH = -1007851,
        SHEET_HEIGHT = -1007850,
        SHEET_NUMBER = -1007401,
        ROOM_UPPER_OFFSET = -1006911,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public enum FamilyPlacementType
    {
        OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4,
        CurveBased = 5, CurveBasedDetail = 6, CurveDrivenStructural = 7, Adaptive = 8, Invalid = 9
    }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3,
        Section = 117, Detail = 118, ThreeD = 4, Schedule = 5, DraftingView = 10, DrawingSheet = 6, Legend = 11,
        Report = 8, ProjectBrowser = 7, SystemBrowser = 12, CostReport = 119, Rendering = 121, Walkthrough = 120,
        ColumnSchedule = 122, PanelSchedule = 123, Internal = 214
    }

    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 102, Walkthrough = 103, ImageView = 104, Schedule = 106, CostReport = 107,
        Legend = 108, FloorPlan = 109, CeilingPlan = 110, AreaPlan = 111, Section = 112, Detail = 113,
        Elevation = 114, Drafting = 115, Sheet = 116, StructuralPlan = 119
    }

    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, JunctionBox = 3, AttachesTo = 4, BreaksInto = 5, Elbow = 6,
        Tee = 7, Transition = 8, Cross = 9, Cap = 10, TapPerpendicular = 11, TapAdjustable = 12, Offset = 13,
        Union = 14, ValveBreaksInto = 21, Wye = 26, LateralTee = 27, LateralCross = 28, Pants = 29, MultiPort = 30,
        ValveNormal = 31, PipeFlange = 35
    }

    public enum RoutingPreferenceRuleGroupType
    {
        Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5,
        MechanicalJoints = 6, TransitionsRectangularToRound = 7, TransitionsRectangularToOval = 8,
        TransitionsOvalToRound = 9, Caps = 10
    }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }
    public enum HorizontalTextAlignment { Left = 1, Center = 2, Right = 4 }
    public enum VerticalTextAlignment { Top = 8, Middle = 16, Bottom = 32 }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
