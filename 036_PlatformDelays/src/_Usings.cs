global using Platform.Services;
