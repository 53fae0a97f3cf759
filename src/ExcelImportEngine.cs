/*
 * Imports spreadsheet rows in two ways: as typed row objects, or as dynamic rows keyed by
 * configured columns. Both go through the same pipeline: parse, validate each row (by attributes
 * or by required columns, then an optional row hook), run an optional batch hook over rows that
 * passed, and merge duplicate errors. If errors remain, a failure result carrying an annotated
 * copy of the file is returned; otherwise the rows are persisted. Under any policy other than
 * RejectAll, error-free rows are still persisted and the failure result is updated with the
 * counts. Persistence goes through PersistInBatchesAsync, which calls the caller's delegate once
 * when the rows fit in one batch, or else opens a new transactional unit of work for each batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Oblalix.Net.Core;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Oblalix.Web.Foundation
{
    /// <summary>
    /// 统一的 Excel 导入引擎实现：解析 → 攒数 → 批量校验 → 按成功/失败分流落库 →
    /// 组装结果 → 过程反馈。
    /// 业务只需通过 <see cref="ExcelImportOptions{TImportRow}"/> 注入差异化点。
    /// </summary>
    public class ExcelImportEngine : IExcelImportEngine, ITransientDependency
    {
        /// <summary>默认表头行索引。</summary>
        public const int DefaultHeadRowIndex = 0;

        /// <summary>默认起始数据行索引。</summary>
        public const int DefaultStartRowIndex = 1;

        /// <summary>导出类首列属性缓存（每个类型仅反射一次）。</summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo> FirstExportPropertyCache = new();

        /// <summary>
        /// Used only by PersistInBatchesAsync, to open a separate transactional unit of work for
        /// each batch.
        /// </summary>
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public ExcelImportEngine(IUnitOfWorkManager unitOfWorkManager)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }

        /// <inheritdoc />
        public virtual async Task<ImportResult> ImportAsync<TImportRow>(byte[] fileBytes, ExcelImportOptions<TImportRow> options)
            where TImportRow : class, IExcelImportRow, new()
        {
            // The empty-file check runs before the options are checked, so empty bytes with null
            // options raise the user-facing message rather than ArgumentNullException.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                throw new UserFriendlyException("导入文件内容为空，请重新上传");
            }

            ArgumentNullException.ThrowIfNull(options);

            if (options.PersistAsync == null)
            {
                throw new AbpException(options.DisplayName + " 导入未配置落库方法：请在 ExcelImportOptions.PersistAsync 指定落库实现");
            }

            // Cancellation is checked here, before each row during validation, and before each
            // batch while persisting; it is not checked inside the caller's hooks.
            var cancellationToken = options.CancellationToken;
            cancellationToken.ThrowIfCancellationRequested();

            // 1. 解析文件
            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Parsing, 0, 0, 0, 0, "正在解析文件"));
            // Each parsed row comes paired with its spreadsheet row number, taken from
            // HeadRowIndex and StartRowIndex; these numbers key every error below.
            var parsedRows = JingExcelHelper<TImportRow>.Instance.GetItemsWithRowNo(fileBytes, options.HeadRowIndex, options.StartRowIndex);

            // Keeps one slot per parsed row, with a null Row marking a skipped example row, so the
            // skipped rows can still be counted when nothing else is left.
            var fileRows = new List<(int RowNo, TImportRow? Row)>(parsedRows.Count);
            foreach (var (rowNo, parsed) in parsedRows)
            {
                if (options.SkipExampleRows && IsExampleRow(parsed, options.ExampleRowPrefixes))
                {
                    fileRows.Add((rowNo, null));
                    continue;
                }

                fileRows.Add((rowNo, parsed));
            }

            // rows and rowNos are parallel lists: index i in one belongs to index i in the other,
            // and the batch step below depends on that pairing.
            var rows = new List<TImportRow>(fileRows.Count);
            var rowNos = new List<int>(fileRows.Count);
            foreach (var (rowNo, row) in fileRows)
            {
                if (row != null)
                {
                    rows.Add(row);
                    rowNos.Add(rowNo);
                }
            }

            // When every row was an example row, the message gives how many were skipped, so the
            // user knows those rows were not treated as data.
            if (rows.Count == 0)
            {
                var skippedExampleRows = fileRows.Count(x => x.Row == null);
                throw new UserFriendlyException(skippedExampleRows > 0
                    ? $"Excel 中没有可导入的数据（已自动跳过 {skippedExampleRows} 行「示例：」模板示例数据；示例行可以保留，继续在下方填写正式数据即可）"
                    : "Excel 中没有可导入的数据，请填写数据后重新上传");
            }

            // 2. 逐行校验（先字段校验，再行级钩子）
            var errors = new List<ExcelImportRowError>();
            var validatedCount = 0;
            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Validating, 0, rows.Count, 0, 0, $"开始校验 {rows.Count} 行"));
            // Iterates fileRows rather than rows so each row keeps its row number; null slots are
            // skipped and are not counted in validatedCount.
            foreach (var (rowNo, row) in fileRows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (row == null)
                {
                    continue;
                }

                validatedCount++;
                // Reports every 200 rows; with 450 rows, reports go out at 200 and 400, and the
                // Finished report covers the rest.
                if (validatedCount % 200 == 0)
                {
                    options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Validating, validatedCount, rows.Count, 0, 0, $"已校验 {validatedCount} / {rows.Count} 行"));
                }

                var rowErrors = new List<string>();

                var validationResults = new List<ValidationResult>();
                // validateAllProperties: true checks every data-annotation attribute, not only
                // Required; failures with blank messages are dropped.
                if (!Validator.TryValidateObject(row, new ValidationContext(row), validationResults, validateAllProperties: true))
                {
                    rowErrors.AddRange(validationResults.Select(x => x.ErrorMessage).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!));
                }

                if (options.ValidateRowAsync != null)
                {
                    // The row hook runs even after attribute validation has failed, so both kinds
                    // of message are collected for the same row.
                    var rowLevelErrors = await options.ValidateRowAsync(row, rowNo);
                    if (rowLevelErrors != null)
                    {
                        rowErrors.AddRange(rowLevelErrors.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                }

                if (rowErrors.Count > 0)
                {
                    // Produces at most one entry per row at this stage: messages are de-duplicated
                    // within the row and joined with a full-width semicolon.
                    errors.Add(new ExcelImportRowError(rowNo, string.Join("；", rowErrors.Distinct())));
                }
            }

            // 3. 批量校验（仅对行级校验通过的行执行）
            if (options.ValidateBatchAsync != null)
            {
                // The batch hook sees only rows without row-level errors, rebuilt from the
                // parallel rows/rowNos lists; if every row failed, the hook is not called.
                var rowLevelInvalidRowNos = errors.Select(x => x.RowNo).ToHashSet();
                var validRowsForBatch = new List<TImportRow>();
                var validRowNosForBatch = new List<int>();
                for (var i = 0; i < rows.Count; i++)
                {
                    if (!rowLevelInvalidRowNos.Contains(rowNos[i]))
                    {
                        validRowsForBatch.Add(rows[i]);
                        validRowNosForBatch.Add(rowNos[i]);
                    }
                }

                if (validRowsForBatch.Count > 0)
                {
                    var batchErrors = await options.ValidateBatchAsync(validRowsForBatch, validRowNosForBatch);
                    if (batchErrors != null)
                    {
                        // Null entries and entries with blank messages are dropped; the others are
                        // kept with whatever row numbers the hook returned.
                        errors.AddRange(batchErrors.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Message)));
                    }
                }
            }

            // Identical (row, message) pairs are merged. A row can still hold several messages, so
            // failed rows are counted by distinct row number below.
            errors = DeduplicateErrors(errors);

            // 4. 回填「错误原因」并按配置处理校验失败
            if (errors.Count > 0)
            {
                // Collapses the errors to one joined message per row, so the dictionary count is
                // the number of failed rows. Example: two different batch messages for row 7 give
                // one key, and a failed count of 1.
                var errorMessageByRowNo = errors
                    .GroupBy(x => x.RowNo)
                    .ToDictionary(g => g.Key, g => string.Join("；", g.Select(x => x.Message)));

                // Writes the combined message onto each failing row object's ErrorReason;
                // error-free rows are left untouched.
                foreach (var (rowNo, row) in fileRows)
                {
                    if (row != null && errorMessageByRowNo.TryGetValue(rowNo, out var message))
                    {
                        row.ErrorReason = message;
                    }
                }

                // The sink receives the de-duplicated errors ordered by row number, possibly
                // several per row.
                options.ErrorSink?.AddRange(errors);

                // Built before the policy check so the partial path can reuse it. FileByte is the
                // uploaded file with messages added only to failing rows, then passed through
                // ExcelThemeNormalizer.
                var failureResult = new ImportResult
                {
                    IsSuccessful = false,
                    ResultsTips = BuildResultTips(options.DisplayName, 0, errorMessageByRowNo.Count),
                    TotalErrorCount = errorMessageByRowNo.Count,
                    FileByte = ExcelThemeNormalizer.Normalize(MyExcelHelper.Instance.AddErrorMessageForFailedRowsOnly(fileBytes, errorMessageByRowNo, options.HeadRowIndex))
                };
                // On the partial path, a second Finished report follows once the valid rows have
                // been persisted.
                options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, rows.Count, rows.Count, 0, errorMessageByRowNo.Count, $"校验未通过：{errorMessageByRowNo.Count} 行存在问题"));

                if (options.ValidationFailurePolicy == ValidationFailurePolicy.RejectAll)
                {
                    return failureResult;
                }

                // Same set as the keys of errorMessageByRowNo; every row number listed here keeps
                // its rows out of persistence.
                var invalidRowNos = errors.Select(x => x.RowNo).ToHashSet();
                var validRows = fileRows
                    .Where(x => x.Row != null && !invalidRowNos.Contains(x.RowNo))
                    .Select(x => x.Row!)
                    .ToList();

                var partialImportedCount = await PersistRowsAsync(validRows, options, cancellationToken);
                // Skipped rows are those with any error. Example: 10 rows with 3 failing gives 7
                // passed to persistence and 3 skipped; the imported count is whatever the delegate
                // returns, not necessarily 7.
                var partialSkippedCount = rows.Count - validRows.Count;
                // The result counts as successful only if the delegate reports at least one
                // imported row; TotalErrorCount and the annotated file are kept either way.
                failureResult.IsSuccessful = partialImportedCount > 0;
                failureResult.ResultsTips = BuildResultTips(options.DisplayName, partialImportedCount, partialSkippedCount);
                options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, rows.Count, rows.Count, partialImportedCount, partialSkippedCount, failureResult.ResultsTips));
                return failureResult;
            }

            // 5. 落库
            var importedCount = await PersistRowsAsync(rows, options, cancellationToken);
            // Reached only when no errors remain, so every non-example row is passed to
            // persistence.
            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, rows.Count, rows.Count, importedCount, 0, $"成功导入 {importedCount} 条"));

            return new ImportResult
            {
                IsSuccessful = true,
                ResultsTips = $"{options.DisplayName}导入成功：新增 {importedCount} 条"
            };
        }

        /// <inheritdoc />
        public virtual async Task<ImportResult> ImportDynamicAsync(byte[] fileBytes, DynamicImportOptions options)
        {
            if (fileBytes == null || fileBytes.Length == 0)
            {
                throw new UserFriendlyException("导入文件内容为空，请重新上传");
            }

            ArgumentNullException.ThrowIfNull(options);

            if (options.PersistAsync == null)
            {
                throw new AbpException(options.DisplayName + " 导入未配置落库方法：请在 DynamicImportOptions.PersistAsync 指定落库实现");
            }

            var cancellationToken = options.CancellationToken;
            cancellationToken.ThrowIfCancellationRequested();

            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Parsing, 0, 0, 0, 0, "正在解析文件"));
            // Unlike the typed path, reading here does not use HeadRowIndex or StartRowIndex; the
            // helper returns the header names and the rows with their row numbers.
            var workbook = XmlExcelHelper.Instance.ReadExcel(fileBytes);
            if (workbook.Headers.Count == 0 || workbook.Rows.Count == 0)
            {
                throw new UserFriendlyException("Excel 中没有可导入的数据，请保留第 1 行为表头，数据从第 2 行开始填写");
            }

            var matchedColumns = new List<(ExcelDynamicColumn Column, string ActualHeader)>();
            var matchedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each configured column binds to the first header, in file order, that matches its
            // header or one of its aliases. A column with no match is dropped silently, so its
            // Required check never runs, and two columns may bind the same header.
            foreach (var column in options.Columns)
            {
                var actualHeader = workbook.Headers.FirstOrDefault(h => IsDynamicHeaderMatch(column, h));
                if (actualHeader == null)
                {
                    continue;
                }

                matchedHeaders.Add(actualHeader);
                matchedColumns.Add((column, actualHeader));
            }

            // Receives every header in the file, matched or not, after matching is done; its
            // result is not used here.
            if (options.ValidateHeadersAsync != null)
            {
                await options.ValidateHeadersAsync(workbook.Headers);
            }

            // Headers that no column claimed are only reported through UnknownHeaders; the import
            // continues without them.
            var unknownHeaders = workbook.Headers.Where(h => !matchedHeaders.Contains(h)).ToList();
            if (unknownHeaders.Count > 0)
            {
                options.UnknownHeaders?.AddRange(unknownHeaders);
            }

            var fileRows = new List<ExcelDynamicRow>(workbook.Rows.Count);
            foreach (var readRow in workbook.Rows)
            {
                // Values are stored under column.Key, not under the spreadsheet header text; a
                // trimmed blank value or a missing cell is stored as null.
                var row = new ExcelDynamicRow { RowNo = readRow.RowNo };
                foreach (var (column, actualHeader) in matchedColumns)
                {
                    var value = readRow.Values.TryGetValue(actualHeader, out var raw) ? raw?.Trim() : null;
                    row.Values[column.Key] = string.IsNullOrWhiteSpace(value) ? null : value;
                }

                // Rows are skipped after their values are built, so the predicate sees the same
                // keyed values as the validators; skipped rows are neither validated nor counted.
                if (options.ShouldSkipRow != null && options.ShouldSkipRow(row))
                {
                    continue;
                }

                fileRows.Add(row);
            }

            if (fileRows.Count == 0)
            {
                throw new UserFriendlyException("Excel 中没有可导入的数据（" + options.DisplayName + "）");
            }

            var errors = new List<ExcelImportRowError>();
            var validatedCount = 0;
            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Validating, 0, fileRows.Count, 0, 0, $"开始校验 {fileRows.Count} 行"));

            foreach (var row in fileRows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                validatedCount++;
                if (validatedCount % 200 == 0)
                {
                    options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Validating, validatedCount, fileRows.Count, 0, 0, $"已校验 {validatedCount} / {fileRows.Count} 行"));
                }

                var rowErrors = new List<string>();
                // Only bound columns are checked, and a value counts as missing when it is null,
                // because blanks were already turned into null above.
                var missingRequired = matchedColumns
                    .Where(x => x.Column.Required && string.IsNullOrWhiteSpace(row.Values.GetValueOrDefault(x.Column.Key)))
                    .Select(x => x.Column.Header)
                    .ToList();
                if (missingRequired.Count > 0)
                {
                    rowErrors.Add("缺少必填：" + string.Join("、", missingRequired));
                }

                if (options.ValidateRowAsync != null)
                {
                    var rowLevelErrors = await options.ValidateRowAsync(row);
                    if (rowLevelErrors != null)
                    {
                        rowErrors.AddRange(rowLevelErrors.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                }

                if (rowErrors.Count > 0)
                {
                    errors.Add(new ExcelImportRowError(row.RowNo, string.Join("；", rowErrors.Distinct())));
                }
            }

            if (options.ValidateBatchAsync != null)
            {
                // As on the typed path, the batch hook receives only rows that passed row-level
                // checks, and it is not called when none did.
                var rowLevelInvalidRowNos = errors.Select(x => x.RowNo).ToHashSet();
                var validRowsForBatch = fileRows.Where(x => !rowLevelInvalidRowNos.Contains(x.RowNo)).ToList();
                if (validRowsForBatch.Count > 0)
                {
                    var batchErrors = await options.ValidateBatchAsync(validRowsForBatch);
                    if (batchErrors != null)
                    {
                        errors.AddRange(batchErrors.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Message)));
                    }
                }
            }

            errors = DeduplicateErrors(errors);

            if (errors.Count > 0)
            {
                // Same grouping as on the typed path: one joined message per row, so the count is
                // the number of failed rows.
                var errorMessageByRowNo = errors
                    .GroupBy(x => x.RowNo)
                    .ToDictionary(g => g.Key, g => string.Join("；", g.Select(x => x.Message)));
                options.ErrorSink?.AddRange(errors);
                var failureResult = new ImportResult
                {
                    IsSuccessful = false,
                    ResultsTips = BuildResultTips(options.DisplayName, 0, errorMessageByRowNo.Count),
                    TotalErrorCount = errorMessageByRowNo.Count,
                    FileByte = ExcelThemeNormalizer.Normalize(MyExcelHelper.Instance.AddErrorMessageForFailedRowsOnly(fileBytes, errorMessageByRowNo, options.HeadRowIndex))
                };
                options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, fileRows.Count, fileRows.Count, 0, errorMessageByRowNo.Count, $"校验未通过：{errorMessageByRowNo.Count} 行存在问题"));

                if (options.ValidationFailurePolicy == ValidationFailurePolicy.RejectAll)
                {
                    return failureResult;
                }

                var invalidRowNos = errors.Select(x => x.RowNo).ToHashSet();
                var validRows = fileRows.Where(x => !invalidRowNos.Contains(x.RowNo)).ToList();
                // An empty valid-row list returns 0 without calling the delegate, so IsSuccessful
                // stays false.
                var partialImportedCount = await PersistDynamicRowsAsync(validRows, options, cancellationToken);
                var partialSkippedCount = fileRows.Count - validRows.Count;
                failureResult.IsSuccessful = partialImportedCount > 0;
                failureResult.ResultsTips = BuildResultTips(options.DisplayName, partialImportedCount, partialSkippedCount);
                options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, fileRows.Count, fileRows.Count, partialImportedCount, partialSkippedCount, failureResult.ResultsTips));
                return failureResult;
            }

            var importedCount = await PersistDynamicRowsAsync(fileRows, options, cancellationToken);
            options.Progress?.Report(new ExcelImportProgress(ExcelImportStage.Finished, fileRows.Count, fileRows.Count, importedCount, 0, $"成功导入 {importedCount} 条"));
            return new ImportResult
            {
                IsSuccessful = true,
                ResultsTips = $"{options.DisplayName}导入成功：新增 {importedCount} 条"
            };
        }

        /// <summary>
        /// 动态导入落库：通过 <see cref="DynamicImportOptions.PersistAsync"/> 执行。
        /// </summary>
        protected virtual Task<int> PersistDynamicRowsAsync(List<ExcelDynamicRow> rows, DynamicImportOptions options, CancellationToken cancellationToken)
        {
            // Thin adapter so that both import paths share PersistInBatchesAsync.
            return PersistInBatchesAsync(rows, options.PersistBatchSize, options.PersistAsync, options.Progress, cancellationToken);
        }

        /// <summary>
        /// 落库成功行：按批次大小交给 <see cref="ExcelImportOptions{TImportRow}.PersistAsync"/>。
        /// </summary>
        protected virtual Task<int> PersistRowsAsync<TImportRow>(List<TImportRow> rows, ExcelImportOptions<TImportRow> options, CancellationToken cancellationToken)
            where TImportRow : class, IExcelImportRow, new()
        {
            return PersistInBatchesAsync(rows, options.PersistBatchSize, options.PersistAsync, options.Progress, cancellationToken);
        }

        protected virtual async Task<int> PersistInBatchesAsync<T>(
            List<T> rows,
            int batchSize,
            Func<List<T>, Task<int>> persist,
            IProgress<ExcelImportProgress>? progress,
            CancellationToken cancellationToken)
        {
            // With no rows, the delegate is not called and no unit of work is opened.
            if (rows.Count == 0)
            {
                return 0;
            }

            // A non-positive batch size, or rows that fit in one batch, lead to a single delegate
            // call inside whatever unit of work the caller already has, with no new transaction.
            if (batchSize <= 0 || rows.Count <= batchSize)
            {
                progress?.Report(new ExcelImportProgress(ExcelImportStage.Persisting, 0, rows.Count, 0, 0, $"正在写入 {rows.Count} 条"));
                return await persist(rows);
            }

            var importedTotal = 0;
            // Example: 2,500 rows with a batch size of 1,000 give batches at offsets 0, 1000 and
            // 2000, of sizes 1,000, 1,000 and 500.
            for (var offset = 0; offset < rows.Count; offset += batchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = rows.GetRange(offset, Math.Min(batchSize, rows.Count - offset));
                // requiresNew gives each batch its own transaction, committed by CompleteAsync.
                // Batches that have already completed stay committed if a later batch throws, and
                // a throwing batch never reaches CompleteAsync.
                using (var batchUow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
                {
                    importedTotal += await persist(batch);
                    await batchUow.CompleteAsync();
                }

                // The processed count is capped at rows.Count; the imported total is the running
                // sum of the delegate's return values.
                progress?.Report(new ExcelImportProgress(
                    ExcelImportStage.Persisting,
                    Math.Min(offset + batch.Count, rows.Count),
                    rows.Count,
                    importedTotal,
                    0,
                    $"已写入 {importedTotal} / {rows.Count} 条"));
            }

            return importedTotal;
        }

        /// <summary>
        /// 合并多个校验器对同一行返回的相同错误信息，避免用户收到重复反馈，结果按行号排序。
        /// </summary>
        protected static List<ExcelImportRowError> DeduplicateErrors(List<ExcelImportRowError> errors)
        {
            // Groups by the (row number, message) pair and keeps the first of each group. OrderBy
            // is stable, so different messages for the same row keep their original order.
            return errors
                .GroupBy(x => (x.RowNo, x.Message))
                .Select(g => g.First())
                .OrderBy(x => x.RowNo)
                .ToList();
        }

        /// <summary>
        /// Example: ("Goods", 0, 3) yields "Goods导入失败：成功 0 条，失败 3 条…"; any imported count above
        /// zero switches the prefix to 导入完成.
        /// </summary>
        protected static string BuildResultTips(string displayName, int importedCount, int failedCount)
        {
            return (importedCount > 0 ? displayName + "导入完成" : displayName + "导入失败")
                + $"：成功 {importedCount} 条，失败 {failedCount} 条"
                + "（失败原因见下载错误文件「错误原因」列）";
        }

        /// <summary>
        /// Excel 表头匹配：精确匹配主表头或任一别名，忽略大小写与首尾空白。
        /// </summary>
        protected static bool IsDynamicHeaderMatch(ExcelDynamicColumn column, string header)
        {
            // A null header is treated as an empty string, so it can only match a column whose
            // header or alias trims to empty.
            var target = (header ?? string.Empty).Trim();
            if (string.Equals(column.Header.Trim(), target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Blank aliases are ignored, so they cannot match empty headers.
            return column.Aliases.Any(alias => !string.IsNullOrWhiteSpace(alias) && string.Equals(alias.Trim(), target, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 识别模板自带的“示例数据”行：取按导出顺序排在首位的属性，
        /// 若为文本且以指定前缀（如 "示例："）开头，则视为示例行。
        /// </summary>
        protected virtual bool IsExampleRow<TImportRow>(TImportRow row, IReadOnlyList<string>? exampleRowPrefixes)
            where TImportRow : class, IExcelImportRow, new()
        {
            // With no prefixes configured, no row is ever treated as an example row.
            if (exampleRowPrefixes == null || exampleRowPrefixes.Count == 0)
            {
                return false;
            }

            // Resolved once per type and cached. Properties are ordered by ExportAttribute.Order,
            // with unattributed ones last; ties keep the order GetProperties returns, and a type
            // with no properties caches null.
            var firstProperty = FirstExportPropertyCache.GetOrAdd(typeof(TImportRow), type => type.GetProperties()
                .Select(p => new { Property = p, Order = p.GetCustomAttribute<ExportAttribute>()?.Order ?? int.MaxValue })
                .OrderBy(x => x.Order)
                .Select(x => x.Property)
                .FirstOrDefault());
            // When the first property is not a string, no row of this type is ever treated as an
            // example row.
            if (firstProperty == null || firstProperty.PropertyType != typeof(string))
            {
                return false;
            }

            var firstValue = firstProperty.GetValue(row) as string;
            // The prefix match is ordinal and case-sensitive and does not trim, so leading spaces
            // before the prefix prevent a match.
            return !string.IsNullOrWhiteSpace(firstValue)
                && exampleRowPrefixes.Any(prefix => !string.IsNullOrWhiteSpace(prefix) && firstValue.StartsWith(prefix, StringComparison.Ordinal));
        }
    }
}
