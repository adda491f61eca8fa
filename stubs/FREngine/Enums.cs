// Stand-in for ABBYY FineReader Engine (stubs/FREngine): the enumerations the redaction code sets.
namespace FREngine
{
    /// <summary>
    /// Each enumeration here holds only some of FineReader Engine's members.
    /// </summary>
    public enum MultiProcessingModeEnum { MPM_Auto, MPM_Parallel, MPM_Sequential }

    public enum PictureColorityModeEnum { PCM_SourceVisibleColors, PCM_Color, PCM_GrayScale, PCM_BlackAndWhite, PCM_BlackWhite }

    public enum PDFMRCModeEnum { PMM_Disabled, PMM_Always, PMM_Auto }

    public enum PDFAComplianceModeEnum { PDFACompliance_None }

    public enum PDFExportModeEnum { TED_NoPicAndNoPgBg }

    public enum PDFResolutionTypeEnum { PRT_SourceOrStandard }

    public enum ThreeStatePropertyValueEnum { TSPV_Auto, TSPV_Yes, TSPV_No }

    public enum PDFExportScenarioEnum { PES_Balanced, PES_MinSize, PES_MaxQuality, PES_MaxSpeed, ES_TextASOriginalImageForAllOtherRegions }

    public enum FileExportFormatEnum { FEF_PDF }

    public enum ColorPictureFormatsEnum { CPF_Auto, CPF_JPEG, CPF_JPEG2000, CPF_LZW, CPF_ZIP }

    public enum BwPictureFormatsEnum { BPF_Auto, BPF_CCITT4, BPF_JBIG2, BPF_JBIG2_Lossless }
}
