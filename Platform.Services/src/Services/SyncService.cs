using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
#nullable enable
namespace Platform.Services
{
    /// <summary>
    /// Defines methods to generate password.
    /// </summary>
    public interface IPasswordGenerator
    {
        #region Methods

        /// <summary>
        /// Generates a random password.
        /// </summary>
        /// <param name="minLength">Minimum password length</param>
        /// <param name="maxLength">Maximum password length</param>
        /// <param name="numeric">Numeric chars count</param>
        /// <param name="special">Special chars count</param>
        /// <param name="upper">Upper chars count</param>
        /// <param name="lower">Lower chars count</param>
        /// <param name="unique">Maximum number of non-unique characters</param>
        /// <returns>Password</returns>
        string Generate(int minLength = 4, int maxLength = 4, int numeric = 4, int special = 0, int upper = 0, int lower = 0, int unique = 1);

        #endregion
    }
}
namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Аналогично: http://stackoverflow.com/questions/26458827/how-can-we-create-dynamic-decorator-classes-using-ninject
    /// </summary>
    public static class TypeMap
    {
        #region Методы

        /// <summary>
        /// Registers TType under the map type TBase by passing straight through to the static
        /// Platform.Services.TypeMapper.Add, so every mapping added here ends up in the same store
        /// as mappings added there. This wrapper checks nothing itself: any constraint on how TBase
        /// and TType relate, and any handling of a duplicate registration, happens inside
        /// TypeMapper. The format argument defaults to null, and what name a null format produces
        /// is also left to TypeMapper.
        /// </summary>
        public static void Add<TBase, TType>(string format = null)
        { Platform.Services.TypeMapper.Add<TBase, TType>(format); }

        /// <summary>
        /// Non-generic form of the call above, for when the map type and the mapped type are only
        /// known at run time, for example while scanning types through reflection. Unlike the
        /// generic form, format has no default here, so callers must pass it, even if they pass
        /// null. The arguments are forwarded in the same order, mapType first and then type, so
        /// swapping them registers the mapping under the wrong map type.
        /// </summary>
        public static void Add(System.Type mapType, System.Type type, string format)
        { Platform.Services.TypeMapper.Add(mapType, type, format); }

        #endregion
    }
}
namespace Platform
{
    /// <summary>
    /// Определяет форму фабрики создания транзиентных экземпляров
    /// </summary>
    public interface ITransientFactory
    {
        #region Методы

        /// <summary>
        /// Создает элемент
        /// </summary>
        /// <param name="arguments">Параметры</param>
        /// <typeparam name="TItem">Тип элемента</typeparam>
        /// <returns>Элемент</returns>
        TItem Create<TItem>(params object[] arguments);

        /// <summary>
        /// Создает элемент
        /// </summary>
        /// <param name="type">Тип</param>
        /// <param name="arguments">Параметры</param>
        /// <returns>Элемент</returns>
        object Create(Type type, params object[] arguments);

        #endregion
    }
}
namespace Platform
{
    public partial interface ITypeMapper
    {
        #region Свойства

        /// <summary>
        /// Тип для типа отображения и имени
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="mapType">Тип отображения</param>
        Type this[Type mapType, string name] { get; }

        /// <summary>
        /// Имя для типа отображения и типа
        /// </summary>
        /// <param name="mapType">Тип отображения</param>
        /// <param name="type">Тип</param>
        string this[Type mapType, Type type] { get; }
        #endregion

        #region Методы

        /// <summary>
        /// Returns every registered map as an array; each map is looked up by its map type, which
        /// is the key TryGetMap uses. The names and types served by both indexers and by TryGetName
        /// and TryGetType come from these maps.
        /// </summary>
        Models.TypeMapperMap[] GetMaps();

        /// <summary>
        /// Получает карту
        /// </summary>
        /// <param name="mapType">Тип отображения</param>
        /// <param name="map">Карта</param>
        bool TryGetMap(Type mapType, [MaybeNullWhen(false)] out Models.TypeMapperMap map);

        /// <summary>
        /// Получает имя
        /// </summary>
        /// <param name="mapType">Тип отображения</param>
        /// <param name="type">Тип</param>
        /// <param name="name">Имя</param>
        bool TryGetName(Type mapType, Type type, [MaybeNullWhen(false)] out string name);

        /// <summary>
        /// Получает тип
        /// </summary>
        /// <param name="mapType">Тип отображения</param>
        /// <param name="name">Имя</param>
        /// <param name="type">Тип</param>
        bool TryGetType(Type mapType, string name, [MaybeNullWhen(false)] out Type type);

        #endregion
    }
}
namespace Platform.Memory
{
    public partial interface IMemoryPool<TType>
    {
        #region Свойства

        /// <summary>
        /// Количество доступных позиций
        /// </summary>
        int AvailableCount { get; }

        #endregion

        #region Методы

        /// <summary>
        /// Получает позицию памяти
        /// </summary>
        /// <returns>Позиция памяти</returns>
        IMemoryOwner<TType> Get();

        /// <summary>
        /// Получает позицию памяти
        /// </summary>
        /// <param name="minimumSize">Минимальный размер позиции</param>
        /// <returns>Позиция памяти</returns>
        IMemoryOwner<TType> Get(int minimumSize);

        /// <summary>
        /// Изменяет размер позиции памяти
        /// </summary>
        /// <param name="previous">Предыдущая позиция памяти</param>
        /// <param name="minimumSize">Минимальный размер позиции</param>
        /// <returns>Позиция памяти</returns>
        IMemoryOwner<TType> Resize(IMemoryOwner<TType> previous, int minimumSize);

        /// <summary>
        /// Возвращает позицию памяти
        /// </summary>
        /// <param name="owner">Позиция памяти</param>
        void Return(IMemoryOwner<TType> owner);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Определяет форму поставщика службы генерации токена доступа
    /// </summary>
    public partial interface IAccessCodeGeneratorService
    {
        #region Методы

        /// <summary>
        /// Генерирует случайный токен доступа
        /// </summary>
        /// <returns>Token string</returns>
        string GenerateToken();

        /// <summary>
        /// Генерирует случайный токен доступа заданной длины
        /// </summary>
        /// <param name="length">The amount of characters</param>
        /// <returns>Token string</returns>
        string GenerateToken(int length);

        /// <summary>
        /// Генерирует случайный токен доступа заданной длины, содержащий заданный набор символов
        /// </summary>
        /// <param name="length">The amount of characters</param>
        /// <param name="characters">Characters to use</param>
        /// <returns>Token string</returns>
        string GenerateToken(int? length, string characters);

        #endregion
    }
}
namespace Platform.Services
{
    public partial interface IAsyncLoader
    {
        #region Свойства

        /// <summary>
        /// Загружено все?
        /// </summary>
        Tasks.AsyncManualResetEvent IsLoaded { get; }

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Определяет форму аксесора даты изменения
    /// </summary>
    /// <typeparam name="TValue">Тип значения</typeparam>
    public partial interface IChangeDateAccessor<TValue>
    {
        #region Методы

        /// <summary>
        /// Получает дату изменения
        /// </summary>
        /// <param name="source">Источник</param>
        /// <returns>Date or null</returns>
        DateTimeOffset? GetLastChangeDate(TValue source);

        /// <summary>
        /// Устанавливает дату изменения
        /// </summary>
        /// <param name="target">Цель</param>
        /// <param name="now">Значение</param>
        void SetLastChangeDate(TValue target, DateTimeOffset? now = null);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Определяет форму конвертера данных EDM
    /// </summary>
    public partial interface IEdmDataTypeConverter
    {
        #region Методы

        /// <summary>
        /// Преобразует значение
        /// </summary>
        /// <typeparam name="TValue">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <returns>Значение</returns>
        TValue ParseValue<TValue>(string source);

        /// <summary>
        /// Преобразует значение
        /// </summary>
        /// <param name="source">Источник</param>
        /// <param name="type">Тип</param>
        /// <returns>Значение</returns>
        object ParseValue(string source, Type type);

        /// <summary>
        /// Пытается преобразовать значение
        /// </summary>
        /// <typeparam name="TValue">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="value">Значение</param>
        bool TryParseValue<TValue>(string source, out TValue value);

        /// <summary>
        /// Пытается преобразовать значение
        /// </summary>
        /// <param name="source">Источник</param>
        /// <param name="type">Тип</param>
        /// <param name="value">Значение</param>
        bool TryParseValue(string source, Type type, out object value);

        /// <summary>
        /// Форматирует значение
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Форматированное значение</returns>
        string FormatValue(object value);

        /// <summary>
        /// Конвертирует значение
        /// </summary>
        /// <typeparam name="TValue">Тип</typeparam>
        /// <param name="value">Значение</param>
        /// <returns>Значение</returns>
        TValue Convert<TValue>(object value);

        /// <summary>
        /// Конвертирует значение
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="type">Тип</param>
        /// <returns>Значение</returns>
        object Convert(object value, Type type);

        /// <summary>
        /// Конвертирует значение
        /// </summary>
        /// <typeparam name="TValue">Тип</typeparam>
        /// <param name="source">Источник</param>
        /// <param name="value">Значение</param>
        /// <returns>Логическое значение</returns>
        bool TryConvert<TValue>(object source, out TValue value);

        /// <summary>
        /// Конвертирует значение
        /// </summary>
        /// <param name="source">Источник</param>
        /// <param name="type">Тип</param>
        /// <param name="value">Значение</param>
        /// <returns>Логическое значение</returns>
        bool TryConvert(object source, Type type, out object value);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Определяет форму аксесора ключа
    /// </summary>
    /// <typeparam name="TValue">Тип значения</typeparam>
    /// <typeparam name="TKey">Тип ключа</typeparam>
    public partial interface IKeyAccessor<TValue, TKey>
    {
        #region Методы

        /// <summary>
        /// Получает ключ
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Ключ</returns>
        TKey GetKey(TValue value);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Определяет форму службы сохранения пользовательских настроек
    /// </summary>
    public partial interface IPersistentStateService
    {
        #region Методы

        /// <summary>
        /// Загружает состояние пользователя
        /// </summary>
        /// <typeparam name="TModel">Тип</typeparam>
        /// <param name="defaultCallback">Действие</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Модель</returns>
        Task<TModel?> LoadUserStateAsync<TModel>(Func<TModel> defaultCallback, CancellationToken cancellationToken);

        /// <summary>
        /// Загружает состояние пользователя
        /// </summary>
        /// <typeparam name="TModel">Тип</typeparam>
        /// <param name="path">Путь</param>
        /// <param name="defaultCallback">Действие</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Модель</returns>
        Task<TModel?> LoadUserStateAsync<TModel>(string path, Func<TModel> defaultCallback, CancellationToken cancellationToken);

        /// <summary>
        /// Сохраняет состояние пользователя
        /// </summary>
        /// <typeparam name="TModel">Тип</typeparam>
        /// <param name="model">Модель</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>A Task representing the asynchronous operation</returns>
        Task SaveUserStateAsync<TModel>(TModel model, CancellationToken cancellationToken);

        /// <summary>
        /// Сохраняет состояние пользователя
        /// </summary>
        /// <typeparam name="TModel">Тип</typeparam>
        /// <param name="path">Путь</param>
        /// <param name="model">Модель</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>A Task representing the asynchronous operation</returns>
        Task SaveUserStateAsync<TModel>(string path, TModel model, CancellationToken cancellationToken);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Интерфейс представляющий собой сервис плюрализации слов
    /// </summary>
    public partial interface IPluralizer
    {
        #region Методы

        /// <summary>
        /// Приводит слово к множественному числу
        /// </summary>
        /// <param name="word">Слово</param>
        /// <returns>Множественный вариант слова</returns>
        string Pluralize(string word);

        /// <summary>
        /// Приводит слово к единственному числу
        /// </summary>
        /// <param name="word">Слово</param>
        /// <returns>Единственный вариант слова</returns>
        string Singularize(string word);

        #endregion
    }
}
namespace Platform.Services
{
    /// <summary>
    /// Defines methods to load resources.
    /// </summary>
    public partial interface IResourceLoader
    {
        #region Methods

        /// <summary>
        /// Gets a stream of the embedded resource.
        /// </summary>
        /// <param name="filename">Name of the resource file</param>
        /// <param name="path">Path of the resource file</param>
        /// <param name="assembly">Assembly of the resource file</param>
        /// <returns>Method to get the contents of the embedded resource as a stream.</returns>
        Stream? GetResourceStream(string filename, string? path = null, Assembly? assembly = null);

        /// <summary>
        /// Gets the bytes of the embedded resource.
        /// </summary>
        /// <param name="filename">Name of the resource file</param>
        /// <param name="path">Path of the resource file</param>
        /// <param name="assembly">Assembly of the resource file</param>
        /// <returns>Method to get the contents of the embedded resource as an array of bytes.</returns>
        byte[]? GetResourceBytes(string filename, string? path = null, Assembly? assembly = null);

        /// <summary>
        /// Gets the text of the embedded resource.
        /// </summary>
        /// <param name="filename">Name of the resource file</param>
        /// <param name="path">Path of the resource file</param>
        /// <param name="assembly">Assembly of the resource file</param>
        /// <returns>Method to get the contents of the embedded resource as a string.</returns>
        string? GetResourceString(string filename, string? path = null, Assembly? assembly = null);

        #endregion
    }
}
namespace Platform.Services
{
    public partial interface IServiceResolver
    {
        /// <summary>
        /// Разрешает типы реализации службы
        /// </summary>
        /// <param name="serviceType">Тип сервиса</param>
        /// <returns>Перечисление типов</returns>
        IEnumerable<Type> ResolveImplementationTypes(Type serviceType);

        /// <summary>
        /// Создает экземпляры
        /// </summary>
        /// <typeparam name="TService">Тип сервиса</typeparam>
        /// <param name="parameters">Параметры</param>
        /// <returns>Перечисление экземпляров</returns>
        IEnumerable<TService> CreateInstances<TService>(params object[] parameters);

        /// <summary>
        /// Создает экземпляры
        /// </summary>
        /// <param name="type">Тип сервиса</param>
        /// <param name="parameters">Параметры</param>
        /// <returns>Перечисление экземпляров</returns>
        IEnumerable CreateInstances(Type type, params object[] parameters);
    }
}
