using System;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.ExceptionProcessing;

/// <summary>The db update exception.</summary>
public class DbUpdateBusinessLogicException : DbUpdateException {
  /// <inheritdoc cref="DbUpdateBusinessLogicException" />
  public DbUpdateBusinessLogicException(string message) : base(message) {
  }

  /// <inheritdoc cref="DbUpdateBusinessLogicException" />
  public DbUpdateBusinessLogicException(string message, Exception innerException) : base(message, innerException) {
  }
}

/// <summary>The db update data changing notification exception.</summary>
public class DbUpdateDataChangingNotificationException : DbUpdateException {
  /// <inheritdoc cref="DbUpdateDataChangingNotificationException" />
  public DbUpdateDataChangingNotificationException(string message, Exception innerException) : base(message, innerException) {
  }
}

/// <summary>The db update data changed notification exception.</summary>
public class DbUpdateDataChangedNotificationException : DbUpdateException {
  /// <inheritdoc cref="DbUpdateDataChangedNotificationException" />
  public DbUpdateDataChangedNotificationException(string message, Exception innerException) : base(message, innerException) {
  }
}
