global using Platform.Conversions;
