namespace FanTray.App.ViewModels;

/// <summary>As três telas da janela de calibração.</summary>
public enum CalibrationStage { Intro, Running, Done }
