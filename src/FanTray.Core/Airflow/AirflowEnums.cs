/*
 * Defines the case air-pressure kinds and the airflow warning codes as enums.
 */
namespace FanTray.Core.Airflow;

public enum PressureKind
{
    Balanced,
    Positive,
    Negative
}

public enum AirflowWarningCode
{
    NoIntake,
    NoExhaust,
    NegativePressure,
    FanWithoutDirection
}
