using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    /// <summary>Фабрика создания контекста сущностной модели</summary>
    /// <remarks>Позволяет абстрагироваться от конкретного провайдера контекста</remarks>
    public interface IDbContextFactory
    {
        /// <summary>Создать контекст сущностной модели</summary>
        T CreateContext<T>() where T : DbContext; 
    }
}
